using Fenrerix.Common.HubClient;
using Fenrerix.Common.Options;
using Fenrerix.Common.Targets;
using Fenrerix.MacOS.HubClient;
using Fenrerix.MacOS.Utils;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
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

    /// <summary>
    /// The program's own host (Program.CreateHostBuilder, its appsettings.json and bootstrap), with its
    /// paths moved into a temporary folder and the given settings on top. It is built, not started.
    /// </summary>
    public static IHost ProgramHost(string folder, Dictionary<string, string?> settings, string? trustedCertificate = null)
    {
        var createHostBuilder = typeof(Worker).Assembly.GetType("Fenrerix.Program")!
            .GetMethod("CreateHostBuilder", BindingFlags.NonPublic | BindingFlags.Static)!;
        var builder = (IHostBuilder)createHostBuilder.Invoke(null, null)!;
        var paths = new Dictionary<string, string?>
        {
            ["DataStoreOptions:Path"] = Path.Combine(folder, "store"),
            ["NativeCacheOptions:Path"] = Path.Combine(folder, "cache"),
            ["UdsCommunicationSettings:SocketPath"] = Path.Combine(folder, "hub.sock"),
            ["UdsCommunicationSettings:MaxRetryNumber"] = "50",
            ["UdsCommunicationSettings:ConnectionRetryIntervalInMilliseconds"] = "100",
            ["FenrerixDisablementOptions:FlagFilePath"] = Path.Combine(folder, "disabled"),
            ["OsQueryOptions:ConfigPath"] = Path.Combine(folder, "osquery", "osquery.conf"),
            ["IntelligenceOptions:SendFrequencyInSeconds"] = "1",
            ["IntelligenceOptions:FastSendFrequencyInSeconds"] = "1",
            ["IntelligenceOptions:RemoteConfigPollIntervalInSeconds"] = "1",
        };
        foreach (var setting in settings)
        {
            paths[setting.Key] = setting.Value;
        }

        builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(paths));
        if (trustedCertificate != null)
        {
            // The program trusts the stand-in's certificate through SSL_CERT_FILE, which a running test
            // process can no longer set; its HTTP clients trust that one certificate instead.
            // The certificate is read at each check, so a restarted stand-in's new one is trusted too.
            builder.ConfigureServices(services => services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() =>
                new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.Thumbprint ==
                        System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(File.ReadAllText(trustedCertificate)).Thumbprint,
                })));
        }

        return builder.Build();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Waits until the condition holds, or fails after the timeout.
    /// </summary>
    public static async Task WaitFor(Func<bool> condition, string what, int seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(seconds))
            {
                throw new TimeoutException($"Timed out waiting for {what}");
            }

            await Task.Delay(100);
        }
    }
}

/// <summary>
/// A stand-in (stubs/) or the program run as its own process; what it prints is collected line by line.
/// </summary>
public sealed class StandInProcess : IDisposable
{
    private readonly Process process;
    private readonly List<string> lines = [];

    public static StandInProcess StandIn(string project, string arguments) => new(StandInDll(project), arguments);

    public StandInProcess(string dll, string arguments, string? workingDirectory = null, Dictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory,
        };
        foreach (var variable in environment ?? [])
        {
            start.Environment[variable.Key] = variable.Value;
        }

        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public List<string> Lines { get { lock (lines) return lines.ToList(); } }

    public Task WaitForLine(string text, int seconds = 30) =>
        TestHost.WaitFor(() => Lines.Any(l => l.Contains(text)), $"'{text}'; it printed:\n{string.Join("\n", Lines.TakeLast(20))}", seconds);

    [System.Runtime.InteropServices.DllImport("libc.so.6")]
    private static extern int kill(int pid, int signal);

    /// <summary>
    /// Ctrl-C: sends SIGINT and waits for the process to end; returns its exit code.
    /// </summary>
    public int Interrupt()
    {
        kill(process.Id, 2);
        if (!process.WaitForExit(30000))
        {
            throw new TimeoutException("The process did not end after Ctrl-C");
        }

        // Waits for the rest of its output as well.
        process.WaitForExit();

        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill(true);
            process.WaitForExit();
        }
    }

    // The stand-ins are built beside the tests: tests/Fenrerix.Tests/bin/<cfg>/net10.0 -> stubs/<project>/bin/<cfg>/net10.0.
    private static string StandInDll(string project)
    {
        var testOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var root = testOutput.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var output = Path.Combine(root, "stubs", project, "bin", testOutput.Parent.Name, testOutput.Name);
        return Directory.GetFiles(output, "*.StandIn.dll").Single();
    }
}
