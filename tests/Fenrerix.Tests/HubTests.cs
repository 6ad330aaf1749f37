using System.Net.Sockets;
using System.Text;
using Fenrerix.Common.HubClient;
using Fenrerix.Common.Options;
using Fenrerix.Common.OsQuery;
using Fenrerix.Common.UemClient;
using Fenrerix.MacOS.HubClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Xunit;

namespace Fenrerix.Tests;

/// <summary>
/// The program's hub client over a Unix socket in a temporary folder, with the hub stand-in.
/// </summary>
public class HubTests
{
    private static (IHubClient Client, List<HubSettings> Received) StartHubClient(IHost agent)
    {
        var client = agent.Services.GetRequiredService<IHubClient>();
        var received = new List<HubSettings>();
        client.NewSettingsDetected += (_, settings) => { lock (received) received.Add(settings); };
        client.Start();
        return (client, received);
    }

    private static T Option<T>(IHost agent) where T : class => agent.Services.GetRequiredService<IOptions<T>>().Value;

    [Fact]
    public async Task HubSettingsBecomeCurrentAreCachedAsOwnershipOnlyAndRefreshOnRequest()
    {
        using var standIns = new IntelligenceStandIn();
        standIns.Hub();
        using var agent = standIns.Agent();
        var (client, received) = StartHubClient(agent);

        await TestHost.WaitFor(() => received.Count == 1, "the hub's settings");
        Assert.Equal("k1", client.CurrentHubSettings.HMAC);
        Assert.Equal("user@example.com", client.CurrentHubSettings.Email);
        var cached = JsonConvert.DeserializeObject<HubSettings>(
            File.ReadAllText(Path.Combine(Option<NativeCacheOptions>(agent).Path, "telemetrySettings.json")))!;
        Assert.Equal(HubSettings.DeviceOwnershipState.CorporateDedicated, cached.DeviceOwnership);
        Assert.Null(cached.HMAC);
        Assert.Null(cached.Email);

        standIns.WriteHubSettings("k2", ownership: 3);
        Assert.True(await client.RequestRefreshSettingsAsync());
        await TestHost.WaitFor(() => received.Count == 2, "the settings sent again");
        Assert.Equal("k2", client.CurrentHubSettings.HMAC);
        Assert.Equal(HubSettings.DeviceOwnershipState.CorporateShared, client.CurrentHubSettings.DeviceOwnership);
        client.Stop();
    }

    [Fact]
    public async Task FramesOfAnotherTypeOrOfBadJsonAreSkipped()
    {
        var folder = TestHost.TempFolder();
        using var agent = TestHost.ProgramHost(folder, new());
        using var hub = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        hub.Bind(new UnixDomainSocketEndPoint(Option<UdsCommunicationSettings>(agent).SocketPath));
        hub.Listen();
        var (client, received) = StartHubClient(agent);

        using var connection = await hub.AcceptAsync();
        static byte[] Frame(int type, string payload)
        {
            var bytes = Encoding.UTF8.GetBytes(payload);
            return [.. BitConverter.GetBytes(bytes.Length + 4L), .. BitConverter.GetBytes(type), .. bytes];
        }

        await connection.SendAsync(Frame(1600, "{\"HMAC\": \"other-type\"}"));
        await connection.SendAsync(Frame(1501, "{\"HMAC\": "));
        await connection.SendAsync(new WFSetUpMessageResponse(new HubSettings { HMAC = "good" }).ToByteArray());

        await TestHost.WaitFor(() => received.Count == 1, "the good settings");
        await Task.Delay(500);
        Assert.Equal("good", Assert.Single(received).HMAC);
        client.Stop();
    }

    [Fact]
    public async Task TheTransportConnectsOnceTheHubListensAndDropsAConnectionLeftInsideAFrame()
    {
        var folder = TestHost.TempFolder();
        using var agent = TestHost.ProgramHost(folder, new());
        var transport = agent.Services.GetRequiredService<IHubTransport>();
        using var hub = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        // The socket file exists, but connects are refused until the hub listens.
        hub.Bind(new UnixDomainSocketEndPoint(Option<UdsCommunicationSettings>(agent).SocketPath));
        using var cancel = new CancellationTokenSource();
        var cutShort = transport.ReceiveAsync(cancel.Token);
        await Task.Delay(500);
        hub.Listen();

        using var first = await hub.AcceptAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var frame = new WFSetUpMessageResponse(new HubSettings { HMAC = "good" }).ToByteArray();
        await first.SendAsync(frame[..20]);
        await Task.Delay(300);
        cancel.Cancel();
        Assert.False((await cutShort).result);

        var next = transport.ReceiveAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        using var second = await hub.AcceptAsync().WaitAsync(TimeSpan.FromSeconds(10));
        await second.SendAsync(frame);
        Assert.Contains("good", (await next).payload);
    }

    [Fact]
    public async Task ARejectedHmacMakesTheHubSendItsNewSettings()
    {
        using var standIns = new IntelligenceStandIn();
        var hub = standIns.Hub();
        using var agent = standIns.Agent();
        var (client, received) = StartHubClient(agent);
        var tokens = agent.Services.GetRequiredService<IIntelligenceAuthTokenProvider>();
        await TestHost.WaitFor(() => received.Count == 1, "the hub's settings");
        Assert.NotNull(await tokens.GetIntelligenceAuthToken());

        standIns.WriteHubSettings("k2", ownership: 1);
        Assert.Null(await tokens.GetIntelligenceAuthToken());
        await hub.WaitForLine("HMAC failure request received");
        await TestHost.WaitFor(() => client.CurrentHubSettings.HMAC == "k2", "the new settings");
        Assert.NotNull(await tokens.GetIntelligenceAuthToken());
        client.Stop();
    }

    [Fact]
    public async Task CollectionIsOnOnlyWithRemoteConfigCorporateOwnershipAndNoFlagFile()
    {
        using var standIns = new IntelligenceStandIn();
        var hub = standIns.Hub();
        using var agent = standIns.Agent();
        var provider = agent.Services.GetRequiredService<IFenrerixConfigProvider>();
        var changes = new List<bool>();
        provider.FenrerixStatusChanged += (_, enabled) => { lock (changes) changes.Add(enabled); };
        var (client, _) = StartHubClient(agent);
        async Task Expect(params bool[] expected) => await TestHost.WaitFor(() => { lock (changes) return changes.SequenceEqual(expected); },
            $"the changes {string.Join(",", expected)}, got {string.Join(",", changes)}");

        await Expect(true);
        var firstEnabled = provider.FenrerixEnabledTimestamp;
        Assert.NotEqual(0, firstEnabled);
        await client.RequestRefreshSettingsAsync();
        await TestHost.WaitFor(() => hub.Lines.Count(l => l.Contains("settings sent")) == 2, "the settings sent again");
        await Task.Delay(500);
        Assert.Equal(firstEnabled, provider.FenrerixEnabledTimestamp);
        await Expect(true);

        var flagFile = Option<FenrerixDisablementOptions>(agent).FlagFilePath;
        File.WriteAllText(flagFile, "");
        await Expect(true, false);
        Assert.Equal(0, provider.FenrerixEnabledTimestamp);
        File.Delete(flagFile);
        await Expect(true, false, true);

        standIns.WriteHubSettings("k1", ownership: 2);
        await client.RequestRefreshSettingsAsync();
        await Expect(true, false, true, false);

        standIns.WriteHubSettings("k1", ownership: 1);
        await client.RequestRefreshSettingsAsync();
        await Expect(true, false, true, false, true);
        File.WriteAllText(Path.Combine(standIns.Folder, "config.json"), "{\"fenrerix_enabled\": false}");
        await Expect(true, false, true, false, true, false);
        client.Stop();
    }
}
