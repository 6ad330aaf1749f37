/*
 * Exercises the queue path for process events and other records. The constructor builds a SQLite
 * store in a fresh folder, a processor that pairs related process events into records, a
 * formatter, a queue with a batch size of two, and a router over the queue. Route sends a process
 * event through the router, and Dequeue reads one batch without committing it. The tests check
 * which events become records and how commit, abort, purge and expiry change what stays stored.
 */
using aw.dpa.protocol.v2;
using Fenrerix.Common.Options;
using Fenrerix.Common.Store;
using Fenrerix.Common.Targets;
using Fenrerix.Common.Targets.Intelligence;
using Fenrerix.MacOS.NativeWrappers;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace Fenrerix.Tests;

/// <summary>
/// Router, processor, queue and store on a temporary folder, joined as the bootstrap joins them.
/// </summary>
public class QueueTests
{
    private readonly TargetQueue queue;
    private readonly EventRouter router;
    private readonly string storeFolder = TestHost.TempFolder();

    public QueueTests()
    {
        var store = new SqliteDataStore(Options.Create(new DataStoreOptions { Path = storeFolder }), NullLogger<SqliteDataStore>.Instance);
        var processor = new DefaultEventProcessor(store, NullLogger<DefaultEventProcessor>.Instance);
        var formatter = new IntelligenceFormatter(TestHost.Decorator(), NullLogger<IntelligenceFormatter>.Instance);
        // A BatchSize of 2 caps each dequeue at two records, which the commit, purge and
        // batch-limit checks rely on.
        queue = new TargetQueue(store, processor, formatter, Options.Create(new ForwarderOptions { BatchSize = 2 }), NullLogger<TargetQueue>.Instance);
        router = new EventRouter(queue, NullLogger<EventRouter>.Instance);
    }

    private void Route(ProcessEventsDefs type, long time, string user = "bob", int pid = 42)
    {
        var e = new ProcessEvent { EventType = type, Timestamp = time, UserName = user, Pid = pid, Path = "/Applications/Foo.app/Contents/MacOS/Foo" };
        // Routing returns true once the event is accepted and stored, even when the processor
        // queues nothing, as with an exit that has no start.
        Assert.True(router.TryRouteToForwarder(e.GetLogName(), "added", e));
    }

    /// <summary>
    /// Nothing is committed here, so a later call reads the same rows again unless CommitDequeue
    /// has removed them.
    /// </summary>
    private async Task<List<Event>> Dequeue() => Events.Parser.ParseFrom(await queue.BeginDequeue()).Event.ToList();

    private static string Name(Event e) => e.Attribute["event_name"].FieldString;

    [Fact]
    public async Task StartThenExitQueuesTheExitWithUpTime()
    {
        Route(ProcessEventsDefs.PE_PROCESS_STARTED, 1000);
        Route(ProcessEventsDefs.PE_PROCESS_ENDED, 8000);

        var events = await Dequeue();
        Assert.Equal(["Application Start", "Application Exit"], events.Select(Name));
        // Timestamps are in milliseconds, so 8000 - 1000 gives 7000 ms of up time, and an end time
        // of 8000 is 8 seconds.
        Assert.Equal(7000, events[1].Attribute["up_time_millis"].FieldLong);
        Assert.Equal(8, events[1].Attribute["end_time"].FieldDateTime.Seconds);
    }

    [Fact]
    public async Task ForegroundThenBackgroundQueuesOneForegroundWithDuration()
    {
        Route(ProcessEventsDefs.PE_PROCESS_ACTIVATED, 1000);
        // Activation alone queues nothing; the foreground record waits for the deactivation, 3500
        // - 1000 = 2500 ms later.
        Assert.Equal(0, await queue.GetQueueSize());
        Route(ProcessEventsDefs.PE_PROCESS_DEACTIVATED, 3500);

        var e = Assert.Single(await Dequeue());
        Assert.Equal("Application Foreground", Name(e));
        Assert.Equal(2500, e.Attribute["duration_millis"].FieldLong);
    }

    [Fact]
    public async Task ExitWithoutStartIsNotQueuedAndKeysWithQuotesStayOneValue()
    {
        Route(ProcessEventsDefs.PE_PROCESS_ENDED, 8000);
        Assert.Equal(0, await queue.GetQueueSize());

        Route(ProcessEventsDefs.PE_PROCESS_STARTED, 1000, user: "o\"brien");
        // The user is part of the pairing key, so this exit by "o" does not match the start by
        // o"brien and is not queued. The exit at 4000 does match, giving 3000 ms of up time.
        Route(ProcessEventsDefs.PE_PROCESS_ENDED, 2000, user: "o");
        Route(ProcessEventsDefs.PE_PROCESS_ENDED, 4000, user: "o\"brien");

        var events = await Dequeue();
        Assert.Equal(["Application Start", "Application Exit"], events.Select(Name));
        Assert.Equal(3000, events[1].Attribute["up_time_millis"].FieldLong);
    }

    [Fact]
    public void ARecordTheStoreFailsToKeepIsNotRouted()
    {
        // Garbage in the store's database file makes storing the record fail, so routing returns
        // false.
        File.WriteAllText(Path.Combine(storeFolder, "target_queue.db"), "not a database");
        var e = new ProcessEvent { EventType = ProcessEventsDefs.PE_PROCESS_STARTED, Timestamp = 1000, UserName = "bob", Pid = 42, Path = "/bin/ls" };
        Assert.False(router.TryRouteToForwarder(e.GetLogName(), "added", e));
    }

    [Fact]
    public async Task CommitRemovesTheDequeuedRowsAndAbortKeepsThem()
    {
        foreach (var name in new[] { "first", "second", "third" })
        {
            await queue.Enqueue("macos_perf_counters", "snapshot", new() { ["event_type"] = "device_performance", ["label"] = name });
        }

        // Three rows with a batch size of two means the first dequeue takes two. BatchLimitPolicy
        // returns true for a dequeue that filled the batch, and false later for the single
        // remaining row. Abort leaves all three rows stored.
        Assert.Equal(2, (await Dequeue()).Count);
        Assert.True(await queue.BatchLimitPolicy(await queue.GetLastDequeueSize()));
        await queue.AbortDequeue();
        Assert.Equal(3, await queue.GetQueueSize());

        await Dequeue();
        await queue.CommitDequeue();
        var rest = Assert.Single(await Dequeue());
        Assert.Equal("third", rest.Attribute["label"].FieldString);
        Assert.False(await queue.BatchLimitPolicy(await queue.GetLastDequeueSize()));
    }

    [Fact]
    public async Task PurgeKeepsTheNewestRowsAndExpiryDropsOldOnes()
    {
        for (var i = 0; i < 5; i++)
        {
            await queue.Enqueue("macos_perf_counters", "snapshot", new() { ["event_type"] = "device_performance", ["label"] = $"{i}" });
        }

        Assert.Equal(0, await queue.Purge(10, 2));
        // Five rows are under the limit of 10, so none are removed. The limit of 4 is exceeded, so
        // the rows are cut to the newest 2, and 3 are removed.
        Assert.Equal(3, await queue.Purge(4, 2));
        Assert.Equal(["3", "4"], (await Dequeue()).Select(e => e.Attribute["label"].FieldString));

        Assert.Equal(0, await queue.CleanExpiredRecords(DateTime.UtcNow, 1));
        // The last dequeue was never committed, so both rows are still stored. Measured from two
        // hours ahead, they are past the age limit of 1 and both are removed; measured from now,
        // neither is.
        Assert.Equal(2, await queue.CleanExpiredRecords(DateTime.UtcNow.AddHours(2), 1));
        Assert.Equal(0, await queue.GetQueueSize());
    }
}
