using Fenrerix.Common.HubClient;
using Fenrerix.Common.Options;
using Fenrerix.Common.Targets;
using Fenrerix.MacOS.HubClient;
using Fenrerix.MacOS.Utils;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Fenrerix.Tests;

/// <summary>
/// Builds the program's own classes for the tests, joined as the bootstrap joins them.
/// </summary>
public static class TestHost
{
    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "fenrerix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// A hub client holding pre-configured settings (with an HMAC), as appsettings' HubSettings gives it.
    /// </summary>
    public static HubClient PreConfiguredHubClient(string folder, HubSettings settings)
    {
        var transport = new HubTransport(Options.Create(new UdsCommunicationSettings { SocketPath = Path.Combine(folder, "hub.sock") }),
            NullLogger<HubTransport>.Instance);
        return new HubClient(transport, NullLogger<HubClient>.Instance,
            Options.Create(new NativeCacheOptions { Path = folder }), Options.Create(settings));
    }

    public static EventDecorator Decorator(string email = "user@example.com")
    {
        var hubClient = PreConfiguredHubClient(TempFolder(),
            new HubSettings { HMAC = "key", Email = email, DeviceOwnership = HubSettings.DeviceOwnershipState.CorporateDedicated });
        return new EventDecorator(new EventDecorationAttributesGetter(NullLogger<EventDecorationAttributesGetter>.Instance), hubClient);
    }
}
