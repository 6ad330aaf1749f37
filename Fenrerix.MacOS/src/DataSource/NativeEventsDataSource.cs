using Fenrerix.Common.DataSource;
using Fenrerix.Common.OsQuery;
using Fenrerix.Common.Targets;
using Fenrerix.MacOS.NativeWrappers;
using Microsoft.Extensions.Logging;

namespace Fenrerix.MacOS.DataSource;

/// <summary>
/// Forwards one kind of native event to the router under its log name, but only while collection is
/// enabled when the event arrives. As it is, it serves the kinds that differ only in event type, hook
/// pair and log name (app unresponsive, asset, network adapter, network, service, system update,
/// system crash); processes and resource use route their events their own way.
/// </summary>
public class NativeEventsDataSource<TEvent> : IDataSource
{
    private readonly string _logName;
    private readonly Action<INativeEventHooks, EventHandler<TEvent>> _addHandler;
    private readonly Action<INativeEventHooks, EventHandler<TEvent>> _removeHandler;
    private readonly INativeEventHooks _nativeEventHooks;
    private readonly EventHandler<TEvent> _eventHandler;
    private readonly IEventRouter _eventRouter;

    public NativeEventsDataSource(string name, string logName, Action<INativeEventHooks, EventHandler<TEvent>> addHandler,
        Action<INativeEventHooks, EventHandler<TEvent>> removeHandler, IFenrerixConfigProvider fenrerixConfigProvider,
        INativeEventHooks nativeEventHooks, IEventRouter eventRouter, ILogger<IDataSource> logger)
    {
        Name = name;
        _logName = logName;
        _addHandler = addHandler;
        _removeHandler = removeHandler;
        _nativeEventHooks = nativeEventHooks;
        _eventRouter = eventRouter;
        Logger = logger;

        // Kept in a field so StopAsync removes the same delegate that StartAsync added.
        _eventHandler = (_, nativeEvent) =>
        {
            if (fenrerixConfigProvider.FenrerixEnabled)
            {
                ProcessEvent(nativeEvent);
            }
        };
    }

    public string SourceName => "inProcSymbol";

    public string Name { get; }

    protected ILogger<IDataSource> Logger { get; }

    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _addHandler(_nativeEventHooks, _eventHandler);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _removeHandler(_nativeEventHooks, _eventHandler);
        return Task.CompletedTask;
    }

    protected virtual void ProcessEvent(TEvent nativeEvent)
    {
        Logger.LogInformation("New {logName} event: {nativeEvent}", _logName, nativeEvent);
        Route(_logName, "snapshot", (IIntelligenceEvent)nativeEvent!);
    }

    /// <summary>
    /// Routing exceptions are logged and swallowed so they never reach the native hook's caller.
    /// </summary>
    protected void Route(string logName, string action, IIntelligenceEvent record)
    {
        try
        {
            if (!_eventRouter.TryRouteToForwarder(logName, action, record))
            {
                Logger.LogInformation("Failed to route log {logName} to forwarder.", logName);
            }
        }
        catch (Exception e)
        {
            Logger.LogError("Error processing {logName} event", logName);
            Logger.LogDebug(e, "Error Message: ");
        }
    }
}
