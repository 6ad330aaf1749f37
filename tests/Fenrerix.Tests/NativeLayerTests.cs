using System.Runtime.InteropServices;
using aw.dpa.protocol.v2;
using Fenrerix.Common.DataSource;
using Fenrerix.Common.OsQuery;
using Fenrerix.Common.Targets;
using Fenrerix.MacOS.NativeWrappers;
using Fenrerix.MacOS.NativeWrappers.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Fenrerix.Tests;

/// <summary>
/// The native stand-in library, loaded by MacOSNativeLib, with the program's hooks, data sources,
/// router and queue. Its callbacks are process-wide, so these tests run one after another.
/// </summary>
public sealed class NativeLayerTests : IDisposable
{
    [DllImport("libc.so.6")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own folder, store and
    /// events file.
    /// </summary>
    private readonly string folder = TestHost.TempFolder();
    /// <summary>
    /// Set by Start, which every test calls first; Dispose relies on these fields being set.
    /// </summary>
    private IHost agent = null!;
    private Thread mainLoop = null!;
    private string eventsFile = null!;

    /// <summary>
    /// Starts the program's host with its native main loop and data sources; the native library has
    /// one main loop, so a test starts one host.
    /// </summary>
    private void Start(bool mixedMode = false)
    {
        // The host is built but not started, so no hosted service runs on its own; the loop and
        // data sources are started by hand below. These settings override TestHost's defaults for
        // the same keys.
        agent = TestHost.ProgramHost(folder, new()
        {
            ["MixedModeOptions:MixedModeEnabled"] = mixedMode.ToString(),
            ["HubSettings:HMAC"] = "key",
            ["HubSettings:DeviceOwnership"] = "CorporateDedicated",
        });
        eventsFile = Path.Combine(folder, "events.txt");
        File.WriteAllText(eventsFile, string.Empty);
        // The stand-in reads the variable natively, when its main loop starts.
        setenv("LIBMACOSNATIVE_EVENTS", eventsFile, 1);
        var loop = agent.Services.GetRequiredService<INativeMainLoopApi>();
        // InitMainLoop keeps running until Dispose calls ExitMainLoop and joins this thread, so it
        // needs a thread of its own.
        mainLoop = new Thread(loop.InitMainLoop);
        mainLoop.Start();
        foreach (var source in agent.Services.GetServices<IDataSource>().Where(s => s is not ILibMacOSNativeLogsCollector))
        {
            // Each start is waited on, so every source is running before a test feeds lines.
            source.StartAsync(CancellationToken.None).Wait();
        }
    }

    private ITargetQueue Queue => agent.Services.GetRequiredService<ITargetQueue>();

    private bool Enabled
    {
        // Flipping this flag is what registers or unregisters the native callbacks, as the
        // collection switch test shows.
        set => agent.Services.GetRequiredService<IFenrerixConfigProvider>().FenrerixEnabled = value;
    }

    /// <summary>
    /// Each call uses a new collector and logger, so Skipped holds only the messages logged during
    /// this call. A fed line with no registered callback shows up among them.
    /// </summary>
    private async Task Feed(params string[] lines)
    {
        // A closing line of a kind never registered; the stand-in has read everything before it once it reports it.
        var marker = $"marker{Guid.NewGuid():N}";
        var logs = new CapturingLogger();
        var collector = new LibMacOSNativeLogsCollector(agent.Services.GetRequiredService<IMacOSNativeLib>(), logs);
        await collector.StartAsync(CancellationToken.None);
        File.AppendAllLines(eventsFile, [.. lines, marker]);
        await TestHost.WaitFor(() => logs.Messages.Any(m => m.Contains(marker)), "the stand-in to read the lines");
        await collector.StopAsync(CancellationToken.None);
        // The snapshot also holds the marker's own message, which callers filter out where it
        // matters.
        Skipped = logs.Messages;
    }

    private List<string> Skipped { get; set; } = [];

    private async Task<List<Event>> Queued()
    {
        // BeginDequeue returns one serialized Events batch, and CommitDequeue then removes it, so
        // each call sees only records queued since the previous call. An empty queue yields an
        // empty list, which the switched-off step of the collection switch test checks.
        var events = Events.Parser.ParseFrom(await Queue.BeginDequeue()).Event.ToList();
        await Queue.CommitDequeue();
        return events;
    }

    /// <summary>
    /// Records without an event_name attribute, such as asset_info, are named by their type
    /// instead.
    /// </summary>
    private static string Label(Event e) => e.Attribute.TryGetValue("event_name", out var name) ? name.FieldString : e.Type;

    [Fact]
    public async Task EachKindOfEventLineEndsAsItsRecordInTheQueue()
    {
        Start();
        Enabled = true;
        await Feed(
            "app_change method=0 path=/Applications/Foo.app name=Foo short_version=1.2 copyright=Acme",
            "app_crash application=Foo path=/Applications/Foo.app version=1.2 crash_time=1700000000000 user=bob module=libfoo",
            "app_hang application=Foo path=/Applications/Foo.app duration=4000",
            "app_unresponsive pid=42 application=Foo path=/Applications/Foo.app user=bob duration=3000",
            "device_perf cpu_user=12.5 gpus=1 gpu0_model=\"Apple M2\" gpu0_usage=30 memory_percent=40 batteries=1 battery0_capacity=90",
            "user type=logon uid=501 user=bob",
            "process type=started pid=42 user=bob path=/Applications/Foo.app/Contents/MacOS/Foo",
            "asset processor=M2 firmware=1.0 system_type=arm64 time_zone=UTC memory=17179869184 disk_free=1024 disk_free_percent=50",
            "network_adapter description=en0 manufacturer=Apple model=Wi-Fi type=Wireless mac=aa:bb:cc:dd:ee:ff",
            "network type=3 description=en0 nic_type=Wireless rssi=-50 ssid=home rx_avg_bps=1000",
            "service type=2 pid=7 time=1700000000000 name=com.apple.foo image=/usr/libexec/foo user=root",
            "system_update time=1700000000000 name=\"macOS 14.2\" version=14.2",
            "system_crash time=1700000000000 process=kernel_task stack_trace=\"frame0 frame1\"",
            "resource cpu=20 memory=30 gpu0=\"Apple M2\" gpu0_usage=10 apps=2 app0_process=Foo app0_cpu=5 app1_process=Bar app1_cpu=6");

        // Fourteen lines give sixteen records, because the resource line with apps=2 becomes one
        // device_resource_consumption record and two app_resource_consumption records.
        var labels = (await Queued()).Select(Label).ToList();
        // Only the marker may go unhandled, so every kind of line fed here has a registered
        // callback.
        Assert.Empty(Skipped.Where(s => !s.Contains("marker")));
        Assert.Equal(
            ["Application Change", "Application Crash", "Application Hang", "Application Unresponsive", "Performance Counters", "Logon",
             "Application Start", "asset_info", "device_network_adapter", "net_event_l2_statistics", "Service Started", "System Update",
             "System Crash", "device_resource_consumption", "app_resource_consumption", "app_resource_consumption"],
            labels);
    }

    [Fact]
    public async Task CollectionSwitchRegistersAndUnregistersTheCallbacks()
    {
        Start();
        const string asset = "asset processor=M2 memory=1";
        await Feed(asset);
        Assert.Contains(Skipped, s => s.Contains("No callback registered for asset"));

        Enabled = true;
        await Feed(asset);
        Assert.Equal(["asset_info"], (await Queued()).Select(Label));

        Enabled = false;
        await Feed(asset, "process type=started pid=1 user=bob path=/bin/ls");
        // Switched off, neither the asset line nor the process line is queued.
        Assert.Empty(await Queued());

        // Disposed hooks stay unregistered when collection is switched on again.
        agent.Services.GetRequiredService<NativeEventHooks>().Dispose();
        Enabled = true;
        await Feed(asset);
        Assert.Contains(Skipped, s => s.Contains("No callback registered for asset"));
    }

    [Fact]
    public async Task MixedModeRegistersProcessEventsOnly()
    {
        Start(mixedMode: true);
        Enabled = true;
        await Feed("process type=started pid=1 user=bob path=/bin/ls", "asset processor=M2 memory=1");

        // In mixed mode the process line is queued, while the asset line is logged as having no
        // callback.
        Assert.Equal(["Application Start"], (await Queued()).Select(Label));
        Assert.Contains(Skipped, s => s.Contains("No callback registered for asset"));
    }

    [Fact]
    public async Task LockAndUnlockFollowTheLoginWindowAndScreenSaver()
    {
        Start();
        Enabled = true;
        const string loginWindow = "path=/System/Library/CoreServices/loginwindow.app/Contents/MacOS/loginwindow pid=99 user=bob";
        // The seven lock and unlock lines are fed around the login window's activation and the
        // screen saver's run, yet they yield only three user actions. Only one of the two failed
        // logons is queued.
        await Feed(
            "user type=lock user=bob",
            $"process type=activated {loginWindow}",
            "user type=lock user=bob",
            "user type=lock user=bob",
            "user type=unlock user=bob",
            "user type=unlock user=bob",
            "process type=started pid=77 user=bob path=/System/Library/CoreServices/ScreenSaverEngine.app/Contents/MacOS/ScreenSaverEngine",
            $"process type=deactivated {loginWindow}",
            $"process type=activated {loginWindow}",
            "user type=lock user=bob",
            "process type=ended pid=77 user=bob path=/System/Library/CoreServices/ScreenSaverEngine.app/Contents/MacOS/ScreenSaverEngine",
            "user type=lock user=bob",
            "user type=logon_failed user=bob already_logon=1 login_window=0",
            "user type=logon_failed user=bob already_logon=1 login_window=1");

        // Records of other types, such as the login window's process events, are filtered out so
        // that only lock, unlock and logon actions are compared.
        var userActions = (await Queued()).Where(e => e.Type == "user_actions").ToList();
        Assert.Equal(["Lock", "Unlock", "Lock", "Logon"], userActions.Select(Label));
        Assert.Equal("failed", userActions[3].Attribute["result"].FieldString);
    }

    public void Dispose()
    {
        // The loop is stopped and its thread joined before the host is disposed, so the thread has
        // finished with the host's services first.
        agent.Services.GetRequiredService<INativeMainLoopApi>().ExitMainLoop();
        mainLoop.Join();

        agent.Dispose();
    }

    /// <summary>
    /// Records the formatted message of every log call at any level. WaitFor polls Messages while
    /// log calls are still arriving, so the list is locked and Messages hands out a copy.
    /// </summary>
    private sealed class CapturingLogger : ILogger<LibMacOSNativeLogsCollector>
    {
        private readonly List<string> messages = [];

        public List<string> Messages { get { lock (messages) return messages.ToList(); } }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            lock (messages) messages.Add(formatter(state, exception));
        }
    }
}
