using Fenrerix.Common.OsQuery.ExtensionConfig;
using Fenrerix.Common.Store;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Fenrerix.Common.Targets;

/// <summary>
/// Pairs start/exit and foreground/background app events through a key-value table. Rows are keyed
/// by prefix, user and process id, so a later event for the same user and pid overwrites the
/// earlier one.
/// </summary>
public class DefaultEventProcessor : IEventProcessor
{
    private const string DBTableEventMapping = "event_mapping";

    private const string NewEventState = "added";
    private const string SnapshotEventState = "snapshot";

    private const string AppStart = "Application Start";
    private const string AppExit = "Application Exit";
    private const string AppForeground = "Application Foreground";
    private const string AppBackground = "Application Background";

    private readonly IDataStore dataStore;
    private readonly ILogger<DefaultEventProcessor> logger;
    private TableDefinition tableDefinition;

    public DefaultEventProcessor(IDataStore dataStore, ILogger<DefaultEventProcessor> logger)
    {
        this.dataStore = dataStore;
        this.logger = logger;
        // Blocks until the table exists and has been emptied. This means pairings left over from a
        // previous run are discarded, and a start recorded before the restart never yields an up
        // time.
        this.InitDataStore(CancellationToken.None).Wait();
    }

    /// <summary>
    /// Raised when a paired event has been completed and is ready to be sent.
    /// </summary>
    public event EventHandler<Dictionary<string, string>>? NewEventCreated;

    /// <summary>
    ///     Process the incoming log event object.
    /// </summary>
    /// <param name="logName">"event_logs", etc.</param>
    /// <param name="actionName">"snapshot", "added", etc.</param>
    /// <param name="eventData">Deserialized event.</param>
    public async Task<bool> Process(string logName, string actionName, Dictionary<string, string> eventData)
    {
        try
        {
            // If this is an App event, process the event.
            if (eventData.ContainsKey("event_name") && eventData.ContainsKey("event_type"))
            {
                // If this is a new event
                if (string.Equals(NewEventState, actionName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(SnapshotEventState, actionName, StringComparison.OrdinalIgnoreCase))
                {
                    // Only "added" and "snapshot" actions reach pairing. Any other action on an
                    // app event falls through and returns false.
                    return await ProcessAddedEvents(eventData);
                }
            }
            // Otherwise if this is a metric event, ok. Send the message.
            // Not all event types have the "event_name" attribute, but they all have an "event_type".
            else if (eventData.ContainsKey("event_type"))
            {
                // Events without event_name pass straight through to be sent.
                return true;
            }
        }
        catch (Exception exc)
        {
            // Any exception, including a missing key such as "user" or "process_id" or a
            // non-numeric time, drops the event by returning false.
            logger.LogError("Error processing the log name: {logName}.", logName);
            logger.LogDebug(exc, "Error Message: ");
        }

        return false;
    }

    /// <summary>
    ///     Initialize the data store, if needed.
    /// </summary>
    private async Task InitDataStore(CancellationToken cancellationToken)
    {
        this.tableDefinition = new TableDefinition
        {
            Name = DBTableEventMapping,
            DataStoreName = "event_mapping.db",
        };

        ColumnDefinition keyColumn = new() { Name = "key", Type = "TEXT", Required = true, PrimaryKey = true, };
        ColumnDefinition valueColumn = new() { Name = "value", Type = "TEXT", Required = true };
        tableDefinition.ColumnDefinitions = [keyColumn, valueColumn];

        try
        {
            await this.dataStore.InitializeAsync([tableDefinition], cancellationToken);
            // This runs on every construction, so the mapping table never outlives the process.
            await CleanTable();
        }
        catch (Exception exception)
        {
            // Initialization failures are only logged. Later store calls will then fail inside
            // Process and drop the events.
            logger.LogCritical(exception, "Error initializing 'event_mapping' table.");
        }
    }

    /// <summary>
    /// Adds the key/value pair to the event mapping database.
    /// </summary>
    private async Task AddKeyValue(string key, string value)
    {
        logger.LogDebug("Added key: {key}", key);

        var row = new Dictionary<string, object>
        {
            ["key"] = key,
            ["value"] = value,
        };

        await this.dataStore.InsertAsync(tableDefinition, row, CancellationToken.None);
    }

    /// <summary>
    /// Retrieves the value for a given key from the event mapping database.
    /// </summary>
    private async Task<string> GetKeyValue(string key)
    {
        // Doubles embedded quotes so the key stays one string in the double-quoted SQL literal.
        var safeKey = key.Replace("\"", "\"\"");
        var query =
            $"SELECT value FROM {DBTableEventMapping} WHERE key = \"{safeKey}\"";
        var results = await this.dataStore.QueryAsync(tableDefinition, query, CancellationToken.None);

        // An empty string means "no pending event". Callers treat an empty stored value the same
        // as no row.
        if (results.Count < 1)
        {
            return string.Empty;
        }

        return results[0]["value"];
    }

    /// <summary>
    /// Deletes the key from the event mapping database.
    /// </summary>
    private async Task DeleteKeyValue(string key)
    {
        var safeKey = key.Replace("\"", "\"\"");
        var query = $"DELETE FROM {DBTableEventMapping} WHERE key = \"{safeKey}\"";
        await this.dataStore.ExecuteNonQueryAsync(tableDefinition, query, CancellationToken.None);

        logger.LogDebug("Deleted key: \"{key}\"", key);
    }

    /// <summary>
    /// To prevent the event mapping database from consuming too much disk space,
    /// clear all rows from the table.
    /// </summary>
    private async Task CleanTable()
    {
        // Removes every row, not just stale ones.
        var query = "DELETE FROM event_mapping";

        await this.dataStore.ExecuteNonQueryAsync(tableDefinition, query, CancellationToken.None);
        logger.LogDebug("Cleaned up table key \"{DBTableEventMapping}\"", DBTableEventMapping);
    }

    /// <summary>
    /// Adds events to our event mapping database. These events are
    /// temporarily stored while waiting for their counterpart event.
    /// </summary>
    private async Task<bool> ProcessAddedEvents(Dictionary<string, string> eventData)
    {
        var sendEventToHub = true;
        var eventName = eventData["event_name"];
        switch (eventName)
        {
            case AppStart:
                sendEventToHub = await HandleApplicationEventStart(eventData);
                break;
            case AppExit:
                // Runs the background handler before the exit handler. An exit then also closes an
                // open foreground period, and the completed foreground event is raised through
                // NewEventCreated first.
                await HandleApplicationEventBackground(eventData);
                // Start and exit share the "Apps_SS" prefix, so the exit handler finds the row
                // stored by the start handler.
                sendEventToHub = await HandleApplicationEventExit(eventData);
                break;
            case AppForeground:
                sendEventToHub = await HandleApplicationEventForeground(eventData);
                break;
            case AppBackground:
                sendEventToHub = await HandleApplicationEventBackground(eventData);
                break;
        }

        return sendEventToHub;
    }

    private async Task<bool> HandleApplicationEventStart(Dictionary<string, string> eventData)
    {
        // For example, user "bob" and pid "42" give the key "Apps_SS_bob_42".
        var key = $"{GetKeyPrefix(AppStart)}_{eventData["user"]}_{eventData["process_id"]}";

        // trigger_time is renamed so the stored row carries create_time. This is the field that
        // exit and foreground read back.
        eventData["create_time"] = eventData["trigger_time"];
        eventData.Remove("trigger_time");

        var value = JsonConvert.SerializeObject(eventData);

        // The row is deleted before the insert because key is the primary key, and a repeated
        // start for the same user and pid would otherwise collide.
        await DeleteKeyValue(key);
        await AddKeyValue(key, value);
        logger.LogInformation("Processing event '{AppStart}'. App: {application}", AppStart, eventData["application"]);

        return true;
    }

    private async Task<bool> HandleApplicationEventForeground(Dictionary<string, string> eventData)
    {
        // If this is the second pair event, we already have the create_time attribute,
        // so all the details are sent.
        if (eventData.ContainsKey("activation_time") && eventData.ContainsKey("duration_millis"))
        {
            logger.LogInformation("Processing event {AppForeground}. Activation time: {activationTime}. Duration time: {durationMillis}. App: {application}", AppForeground, eventData["activation_time"], eventData["duration_millis"], eventData["application"]);
            return true;
        }

        // Store the event in the database.
        // Add the create_time from the Application Start event, if it exists.
        var startKey = $"{GetKeyPrefix(AppStart)}_{eventData["user"]}_{eventData["process_id"]}";
        var value = await GetKeyValue(startKey);
        if (!string.IsNullOrEmpty(value))
        {
            // Deserialize the event and add the create_time attribute.
            var startEvent = JsonConvert.DeserializeObject<Dictionary<string, string>>(value);
            // The create_time is copied so the completed foreground event can carry it. If no
            // start event is stored, the field is left absent.
            eventData["create_time"] = startEvent["create_time"];
        }

        // Now add the foreground event to the event mapping database.
        var key = $"{GetKeyPrefix(AppForeground)}_{eventData["user"]}_{eventData["process_id"]}";

        eventData["activation_time"] = eventData["trigger_time"];
        eventData.Remove("trigger_time");

        value = JsonConvert.SerializeObject(eventData);

        await DeleteKeyValue(key);
        await AddKeyValue(key, value);

        logger.LogInformation("Recording event {AppForeground}. Activation time: {activationTime}. App: {application}", AppForeground, eventData["activation_time"], eventData["application"]);

        // First-half foreground events are held, not sent. They are sent only once a background
        // event completes them.
        return false;
    }

    private async Task<bool> HandleApplicationEventBackground(Dictionary<string, string> eventData)
    {
        // See if there is a matching foreground event for this user/pid in the database.
        var key = $"{GetKeyPrefix(AppBackground)}_{eventData["user"]}_{eventData["process_id"]}";
        var value = await GetKeyValue(key);

        if (!string.IsNullOrEmpty(value))
        {
            var pairEvent = JsonConvert.DeserializeObject<Dictionary<string, string>>(value);

            // Set the duration time attribute.
            pairEvent["duration_millis"] = Math.Max(0, long.Parse(eventData["trigger_time"]) - long.Parse(pairEvent["activation_time"])).ToString();

            await DeleteKeyValue(key);

            // Pass the completed pair event on to its subscribers.
            NewEventCreated?.Invoke(this, pairEvent);
        }

        // Background events are recorded but not sent to the notification channel.
        return false;
    }

    private async Task<bool> HandleApplicationEventExit(Dictionary<string, string> eventData)
    {
        // See if there is a matching start event for this user/pid in the database.
        var key = $"{GetKeyPrefix(AppExit)}_{eventData["user"]}_{eventData["process_id"]}";
        var value = await GetKeyValue(key);

        if (!string.IsNullOrEmpty(value))
        {
            // There should only be one matching event.
            var existingEvents = JsonConvert.DeserializeObject<Dictionary<string, string>>(value);

            eventData["app_path"] = existingEvents["app_path"];
            // For example, a trigger_time of 9000 and a create_time of 2000 give "7000". Time
            // running backwards is clamped to 0.
            eventData["up_time_millis"] = Math.Max(0, long.Parse(eventData["trigger_time"]) - long.Parse(existingEvents["create_time"])).ToString();
            eventData["create_time"] = existingEvents["create_time"];
            eventData["end_time"] = eventData["trigger_time"];
            eventData.Remove("trigger_time");

            logger.LogInformation("Processing event {AppExit}. App: {application} up time millis: {millis}", AppExit, eventData["application"], eventData["up_time_millis"]);
            // The row is deleted after it is used, so a second exit for the same user and pid is
            // not sent.
            await DeleteKeyValue(key);

            // Only send the metric if there is a matching Application Start event.
            return true;
        }
        else
        {
            logger.LogWarning("Mapping key missing from db: {key}", key);
        }

        // Application exit events are recorded but not sent to notification channel.
        return false;
    }

    private string GetKeyPrefix(string eventName)
    {
        if (string.Equals(eventName, AppStart, StringComparison.OrdinalIgnoreCase)
            || string.Equals(eventName, AppExit, StringComparison.OrdinalIgnoreCase))
        {
            return "Apps_SS";
        }

        if (string.Equals(eventName, AppForeground, StringComparison.OrdinalIgnoreCase)
            || string.Equals(eventName, AppBackground, StringComparison.OrdinalIgnoreCase))
        {
            return "Apps_FB";
        }

        // Reached only for names other than the four app events. ProcessAddedEvents never passes
        // such a name.
        throw new NotSupportedException("Unsupported event name");
    }
}
