/*
 * Keeps forwarder records in the target_queue table of target_queue.db. Each row holds the log
 * name, the action, the fields as JSON and the storage time in Unix milliseconds. The constructor
 * creates the table synchronously and subscribes to the processor's NewEventCreated. BeginDequeue
 * remembers the ids it read, and CommitDequeue deletes exactly those ids. A commit must therefore
 * follow its own BeginDequeue with no other dequeue in between. Purge and CleanExpiredRecords
 * return how many rows they deleted so the caller can decide to vacuum.
 */
using Fenrerix.Common.Options;
using Fenrerix.Common.OsQuery.ExtensionConfig;
using Fenrerix.Common.Store;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Fenrerix.Common.Targets;

/// <summary>
/// Persistent queue of records for the forwarder. Enqueue runs the event processor and stores the
/// record only when the processor says so; completed pairs that the processor raises are stored too.
/// A dequeue formats the oldest rows into one payload and ends with a commit (rows deleted) or an
/// abort (rows kept).
/// </summary>
public class TargetQueue : ITargetQueue
{
    private readonly IDataStore dataStore;
    private readonly IEventProcessor eventProcessor;
    private readonly ITargetFormatter targetFormatter;
    private readonly ForwarderOptions options;
    private readonly ILogger<TargetQueue> logger;
    private readonly TableDefinition tableDefinition;

    /// <summary>
    /// Records are processed one at a time: pairing reads and writes the mapping table per record.
    /// </summary>
    private readonly SemaphoreSlim enqueueLock = new(1, 1);
    /// <summary>
    /// These two fields hold meaningful values only while enqueueLock is held and Process is
    /// running.
    /// </summary>
    private string processingLogName = string.Empty;
    private string processingAction = string.Empty;
    /// <summary>
    /// Ids, as strings, from the last BeginDequeue. Each call replaces them, and the list is empty
    /// before the first call.
    /// </summary>
    private List<string> lastDequeuedKeys = [];

    public TargetQueue(IDataStore dataStore, IEventProcessor eventProcessor, ITargetFormatter targetFormatter,
        IOptions<ForwarderOptions> options, ILogger<TargetQueue> logger)
    {
        this.dataStore = dataStore;
        this.eventProcessor = eventProcessor;
        this.targetFormatter = targetFormatter;
        this.options = options.Value;
        this.logger = logger;

        // id is an INTEGER PRIMARY KEY, so SQLite assigns it on insert and ORDER BY id follows
        // storage order.
        tableDefinition = new TableDefinition
        {
            Name = "target_queue",
            DataStoreName = "target_queue.db",
            ColumnDefinitions =
            [
                new ColumnDefinition { Name = "id", Type = "INTEGER", PrimaryKey = true },
                new ColumnDefinition { Name = "log_name", Type = "TEXT", Required = true },
                new ColumnDefinition { Name = "action", Type = "TEXT", Required = true },
                new ColumnDefinition { Name = "data", Type = "TEXT", Required = true },
                new ColumnDefinition { Name = "stored_time", Type = "INTEGER", Required = true, Index = true },
            ],
        };
        // Blocks until the table and the stored_time index exist, so the queue can be used as soon
        // as it is constructed.
        dataStore.InitializeAsync([tableDefinition], CancellationToken.None).Wait();

        // Raised from inside Process, so the log name and action are those of the record being processed.
        eventProcessor.NewEventCreated += (_, pairEvent) => StoreAsync(processingLogName, processingAction, pairEvent).Wait();
    }

    public async Task Enqueue(string logName, string action, Dictionary<string, string> data)
    {
        await enqueueLock.WaitAsync();
        try
        {
            processingLogName = logName;
            processingAction = action;
            // Process decides whether the record itself is stored. When it returns false, only the
            // pair events raised during the call reach the table.
            if (await eventProcessor.Process(logName, action, data))
            {
                await StoreAsync(logName, action, data);
            }
        }
        finally
        {
            enqueueLock.Release();
        }
    }

    public async Task<byte[]> BeginDequeue()
    {
        // Takes up to BatchSize rows, lowest id first. With BatchSize 100 and 250 rows queued, the
        // ids of the first 100 are remembered.
        var rows = await dataStore.QueryAsync(tableDefinition, "SELECT id, data FROM target_queue ORDER BY id LIMIT @limit",
            new Dictionary<string, object> { ["@limit"] = options.BatchSize }, CancellationToken.None);
        lastDequeuedKeys = rows.Select(row => row["id"]).ToList();
        // Each data column is parsed from JSON back into a field dictionary. log_name and action
        // are not passed to the formatter.
        return targetFormatter.Format(rows.Select(row => JsonConvert.DeserializeObject<Dictionary<string, string>>(row["data"])!).ToList());
    }

    public async Task<bool> CommitDequeue()
    {
        // Nothing is deleted when the last dequeue found no rows.
        if (lastDequeuedKeys.Count > 0)
        {
            await dataStore.DeleteAsync(tableDefinition, lastDequeuedKeys, CancellationToken.None);
        }

        logger.LogDebug("Committed {count} records", lastDequeuedKeys.Count);
        return true;
    }

    public Task<bool> AbortDequeue()
    {
        // The rows and the remembered keys are left as they are, so the next BeginDequeue reads
        // the same oldest rows again.
        logger.LogDebug("Aborted dequeue of {count} records; they stay queued", lastDequeuedKeys.Count);
        return Task.FromResult(true);
    }

    public Task<bool> BatchLimitPolicy(int currentBatchSize)
    {
        // A batch is full once it reaches BatchSize. With BatchSize 100, 100 rows is full and 99
        // is not.
        return Task.FromResult(currentBatchSize >= options.BatchSize);
    }

    public async Task<bool> QueueSizeExceedsMaxLimit()
    {
        return await GetQueueSize() > options.MaxQueueSize;
    }

    /// <summary>
    /// Drops the oldest rows down to maxQueueSize less extraSize.
    /// </summary>
    public async Task<int> Purge(int maxQueueSize, int extraSize)
    {
        // The target size is maxQueueSize minus extraSize. For example, 5000 and 500 with 6000
        // rows queued give an excess of 1500; a queue at or below 4500 gives 0.
        var excess = await GetQueueSize() - (maxQueueSize - extraSize);
        if (excess <= 0)
        {
            return 0;
        }

        return await dataStore.ExecuteNonQueryAsync(tableDefinition,
            "DELETE FROM target_queue WHERE id IN (SELECT id FROM target_queue ORDER BY id LIMIT @count)",
            new Dictionary<string, object> { ["@count"] = excess }, CancellationToken.None);
    }

    /// <summary>
    /// Drops the rows stored before expiredDate less extraHours.
    /// </summary>
    public Task<int> CleanExpiredRecords(DateTime expiredDate, int extraHours)
    {
        // The cut-off is expiredDate minus extraHours in Unix milliseconds. With ExpiryHours 24,
        // rows stored more than a day ago are deleted.
        var threshold = new DateTimeOffset(expiredDate.ToUniversalTime().AddHours(-extraHours)).ToUnixTimeMilliseconds();
        return dataStore.ExecuteNonQueryAsync(tableDefinition, "DELETE FROM target_queue WHERE stored_time < @threshold",
            new Dictionary<string, object> { ["@threshold"] = threshold }, CancellationToken.None);
    }

    public Task DoVacuum()
    {
        return dataStore.VacuumAsync(tableDefinition, CancellationToken.None);
    }

    public Task<int> GetQueueSize()
    {
        return dataStore.GetRowCountAsync(tableDefinition, CancellationToken.None);
    }

    public Task<int> GetLastDequeueSize()
    {
        return Task.FromResult(lastDequeuedKeys.Count);
    }

    private Task StoreAsync(string logName, string action, Dictionary<string, string> data)
    {
        // stored_time is set at insert time in UTC milliseconds, the unit CleanExpiredRecords
        // compares against.
        return dataStore.InsertAsync(tableDefinition, new Dictionary<string, object>
        {
            ["log_name"] = logName,
            ["action"] = action,
            ["data"] = JsonConvert.SerializeObject(data),
            ["stored_time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        }, CancellationToken.None);
    }
}
