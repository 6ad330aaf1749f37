using Fenrerix.Common;
using Fenrerix.Common.OsQuery;
using Fenrerix.Common.Targets;
using Fenrerix.MacOS.NativeWrappers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Fenrerix.Tests;

/// <summary>
/// The Intelligence and UEM stand-in (stubs/intelligence) on loopback, and on demand the hub stand-in
/// (stubs/hub); both read the hub's settings file, whose key starts as "k1".
/// </summary>
public sealed class IntelligenceStandIn : IDisposable
{
    private StandInProcess? hub;

    public IntelligenceStandIn()
    {
        Folder = TestHost.TempFolder();
        Port = TestHost.FreePort();
        WriteHubSettings("k1", ownership: 1);
        File.WriteAllText(Path.Combine(Folder, "config.json"), "{\"fenrerix_enabled\": true}");
        Restart();
    }

    public string Folder { get; }
    public int Port { get; }
    public StandInProcess Process { get; private set; } = null!;

    /// <summary>
    /// Starts the service, or stops and starts it again on the same port with a new certificate.
    /// </summary>
    public void Restart()
    {
        Process?.Dispose();
        Process = StandInProcess.StandIn("intelligence",
            $"--port {Port} --cert {Folder}/cert.pem --hub-settings {Folder}/settings.json --config {Folder}/config.json");
        Process.WaitForLine("listening").Wait();
    }
    public string HubSocket => Path.Combine(Folder, "hub.sock");

    public void WriteHubSettings(string hmac, int ownership) => File.WriteAllText(Path.Combine(Folder, "settings.json"),
        $"{{\"device_uuid\": \"device-1\", \"base_url\": \"https://127.0.0.1:{Port}\", \"HMAC\": \"{hmac}\", " +
        $"\"device_ownership\": {ownership}, \"email\": \"user@example.com\"}}");

    public StandInProcess Hub()
    {
        hub = StandInProcess.StandIn("hub", $"--socket {HubSocket} --settings {Folder}/settings.json");
        hub.WaitForLine("listening").Wait();
        return hub;
    }

    /// <summary>
    /// The program's host. With a key its hub settings are pre-configured; without, it asks the hub stand-in.
    /// </summary>
    public IHost Agent(string? hmac = null, Dictionary<string, string?>? settings = null) => TestHost.ProgramHost(TestHost.TempFolder(), hmac == null
        ? new() { ["IntelligenceOptions:DeploymentEndpoint"] = $"127.0.0.1:{Port}", ["UdsCommunicationSettings:SocketPath"] = HubSocket }
        : new(settings ?? [])
        {
            ["IntelligenceOptions:DeploymentEndpoint"] = $"127.0.0.1:{Port}",
            ["HubSettings:HMAC"] = hmac,
            ["HubSettings:DeviceUuid"] = "device-1",
            ["HubSettings:BaseUrl"] = $"https://127.0.0.1:{Port}",
            ["HubSettings:DeviceOwnership"] = "CorporateDedicated",
        }, Path.Combine(Folder, "cert.pem"));

    public void Dispose()
    {
        hub?.Dispose();
        Process.Dispose();
    }
}

public class IntelligenceTests(IntelligenceStandIn standIn) : IClassFixture<IntelligenceStandIn>
{
    private static async Task<(IDataTarget Forwarder, ITargetQueue Queue)> StartForwarding(IHost agent, params string[] stackTraces)
    {
        await agent.Services.GetRequiredService<IFenrerixConfigProvider>().StartAsync(CancellationToken.None);
        var queue = agent.Services.GetRequiredService<ITargetQueue>();
        foreach (var stackTrace in stackTraces)
        {
            var crash = new SystemCrashEvent { CrashTime = 1700000000000, ProcessName = "kernel_task", StackTrace = stackTrace };
            agent.Services.GetRequiredService<IEventRouter>().TryRouteToForwarder("macos_system_crash", "added", crash);
        }

        await TestHost.WaitFor(() => queue.GetQueueSize().Result == stackTraces.Length, "the records to be queued");
        var forwarder = agent.Services.GetRequiredService<IEnumerable<IDataTarget>>().Single();
        await forwarder.StartAsync(CancellationToken.None);
        return (forwarder, queue);
    }

    [Fact]
    public async Task QueuedRecordsReachTheServiceAsProtobufAndLeaveTheQueue()
    {
        using var agent = standIn.Agent("k1");
        var (forwarder, queue) = await StartForwarding(agent, "trace-sent");

        await standIn.Process.WaitForLine("trace-sent");
        await TestHost.WaitFor(() => queue.GetQueueSize().Result == 0, "the queue to empty");
        await forwarder.StopAsync(CancellationToken.None);

        var line = standIn.Process.Lines.Single(l => l.Contains("trace-sent"));
        Assert.Contains("\"type\": \"devices\"", line);
        Assert.Contains("\"timestamp\": \"2023-11-14T22:13:20Z\"", line);
    }

    [Fact]
    public async Task AWrongHmacGivesNoTokenAndTheRecordsStayQueued()
    {
        using var agent = standIn.Agent("wrong");
        var (forwarder, queue) = await StartForwarding(agent, "trace-kept");

        await standIn.Process.WaitForLine("does not match");
        await Task.Delay(1500);
        await forwarder.StopAsync(CancellationToken.None);

        Assert.Equal(1, await queue.GetQueueSize());
        Assert.DoesNotContain(standIn.Process.Lines, l => l.Contains("trace-kept"));
    }

    [Fact]
    public async Task TheWatcherTakesTheServicesConfigAndRaisesTheChangeOnce()
    {
        using var agent = standIn.Agent("k1");
        var watcher = agent.Services.GetRequiredService<IFenrerixRemoteConfigWatcher>();
        var changes = 0;
        watcher.FenrerixRemoteConfigChanged += (_, _) => Interlocked.Increment(ref changes);

        var config = await agent.Services.GetRequiredService<IFenrerixRemoteConfigProvider>().GetConfig();
        Assert.True(config.FenrerixEnabled);

        await TestHost.WaitFor(() => watcher.CurrentFenrerixRemoteConfig.FenrerixEnabled, "the watcher to take the config");
        await Task.Delay(2500);
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task FullBatchesAreSentAtTheFastFrequency()
    {
        using var agent = standIn.Agent("k1", new()
        {
            ["ForwarderOptions:BatchSize"] = "2",
            ["IntelligenceOptions:SendFrequencyInSeconds"] = "6",
            ["IntelligenceOptions:FastSendFrequencyInSeconds"] = "1",
        });
        var (forwarder, queue) = await StartForwarding(agent, "fast-1", "fast-2", "fast-3", "fast-4", "fast-5");

        // Three batches: 6 s, then 1 s after each full one; at the slow frequency alone they would take 18 s.
        await TestHost.WaitFor(() => queue.GetQueueSize().Result == 0, "the queue to empty", seconds: 12);
        await forwarder.StopAsync(CancellationToken.None);
        await TestHost.WaitFor(() => standIn.Process.Lines.Count(l => l.Contains("fast-")) == 5, "the five records at the service");
    }

    [Fact]
    public async Task AnAttemptWithNoResponseStartsTheTokensAndDeploymentOver()
    {
        using var service = new IntelligenceStandIn();
        using var agent = service.Agent("k1");
        var client = agent.Services.GetRequiredService<IFenrerixRemoteConfigProvider>();
        Assert.NotNull(await client.GetConfig());

        service.Process.Dispose();
        Assert.Null(await client.GetConfig());
        service.Restart();

        Assert.NotNull(await client.GetConfig());
        await service.Process.WaitForLine("enrollment token issued");
    }
}
