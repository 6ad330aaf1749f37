using Xunit;

namespace Fenrerix.Tests;

/// <summary>
/// The program itself, started as a process from its build output with the stand-ins on this machine.
/// </summary>
public class ProgramTests
{
    private static StandInProcess StartProgram(IntelligenceStandIn standIns, string folder, bool mixedMode)
    {
        // The working directory is the test folder, so the program's relative data folder,
        // fenrerix-data, is created there. Double underscores in the variable names stand for
        // configuration section separators.
        var program = new StandInProcess(Path.Combine(AppContext.BaseDirectory, "Fenrerix.dll"), "", folder, new()
        {
            ["SSL_CERT_FILE"] = Path.Combine(standIns.Folder, "cert.pem"),
            ["LIBMACOSNATIVE_EVENTS"] = Path.Combine(folder, "events.txt"),
            ["IntelligenceOptions__DeploymentEndpoint"] = $"127.0.0.1:{standIns.Port}",
            ["IntelligenceOptions__SendFrequencyInSeconds"] = "1",
            ["IntelligenceOptions__RemoteConfigPollIntervalInSeconds"] = "1",
            ["UdsCommunicationSettings__SocketPath"] = standIns.HubSocket,
            ["MixedModeOptions__MixedModeEnabled"] = mixedMode.ToString(),
        });
        return program;
    }

    private static async Task Feed(StandInProcess program, string folder, params string[] lines)
    {
        // Collection is switched on right after the enabled time is written; the callbacks are registered then.
        await program.WaitForLine("Writing: fenrerixEnabledTimestamp");
        // The pause gives registration time to finish after the line is printed; lines read before
        // that would be skipped as having no callback.
        await Task.Delay(500);
        File.AppendAllLines(Path.Combine(folder, "events.txt"), lines);
    }

    [Fact]
    public async Task NativeEventsReachTheServiceAndCtrlCStopsTheModules()
    {
        using var standIns = new IntelligenceStandIn();
        standIns.Hub();
        var folder = TestHost.TempFolder();
        using var program = StartProgram(standIns, folder, mixedMode: false);

        await program.WaitForLine("FENRERIX modules started.");
        await Feed(program, folder,
            "process type=started pid=42 user=bob path=/Applications/Notes.app/Contents/MacOS/Notes",
            "process type=ended pid=42 user=bob path=/Applications/Notes.app/Contents/MacOS/Notes",
            "asset processor=M2 firmware=1.0 system_type=arm64 time_zone=UTC memory=17179869184");

        await standIns.Process.WaitForLine("\"fieldString\": \"Application Exit\"");
        await standIns.Process.WaitForLine("\"type\": \"asset_info\"");
        Assert.Contains(standIns.Process.Lines, l => l.Contains("Application Exit") && l.Contains("up_time_millis"));
        Assert.Contains(standIns.Process.Lines, l => l.Contains("Application Start"));

        // Exit code 0 after SIGINT, together with the stopped message, shows the program shut down
        // normally rather than being killed.
        Assert.Equal(0, program.Interrupt());
        Assert.Contains(program.Lines, l => l.Contains("FENRERIX modules stopped."));
    }

    [Fact]
    public async Task MixedModeWritesTheOsQueryConfigAndRegistersProcessEventsOnly()
    {
        using var standIns = new IntelligenceStandIn();
        standIns.Hub();
        var folder = TestHost.TempFolder();
        using var program = StartProgram(standIns, folder, mixedMode: true);

        await program.WaitForLine("Mixed mode: osquery configuration written");
        Assert.Contains("\"schedule\"", File.ReadAllText(Path.Combine(folder, "fenrerix-data", "osquery", "osquery.conf")));

        // In mixed mode the asset line has no callback but the process line does, so only the
        // /bin/ls record reaches the service.
        await Feed(program, folder, "asset processor=M2", "process type=started pid=7 user=bob path=/bin/ls");
        await standIns.Process.WaitForLine("\"app_path\": { \"fieldString\": \"/bin/ls\" }");
        // The stand-in's own log line, taken into the managed log, which writes it back out through nativeLog.
        await program.WaitForLine("No callback registered for asset events");
        Assert.Equal(0, program.Interrupt());
    }
}
