/*
 * Converts an intelligence event into a string dictionary, stamps a trigger time if none is
 * present, and hands the record to the target queue, blocking until the enqueue finishes. The bool
 * result reports whether it was queued.
 */
using Microsoft.Extensions.Logging;

namespace Fenrerix.Common.Targets;

public class EventRouter : IEventRouter
{
    private readonly ILogger<EventRouter> _logger;
    private readonly ITargetQueue _targetQueue;

    public EventRouter(ITargetQueue targetQueue, ILogger<EventRouter> logger)
    {
        _logger = logger;
        _targetQueue = targetQueue;
    }

    public bool TryRouteToForwarder(string logName, string action, IIntelligenceEvent intelligenceEvent)
    {
        _logger.LogDebug("Forwarding Event: {LogName} {ActionName}", logName, action);

        Dictionary<string, string> data = intelligenceEvent.DataDictionary();

        if (!data.ContainsKey("trigger_time"))
        {
            // The stamp is the current UTC time in Unix milliseconds; an existing trigger_time is
            // kept as it is.
            data["trigger_time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        }

        // The enqueue is awaited, so a record the queue fails to store is reported as not routed.
        try
        {
            _targetQueue.Enqueue(logName, action, data).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // Any exception from the queue is swallowed here and turned into false rather than
            // propagated to the caller.
            return false;
        }

        return true;
    }
}
