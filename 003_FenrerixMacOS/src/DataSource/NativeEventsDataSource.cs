using Fenrerix.Common.DataSource;
using Fenrerix.Common.OsQuery;
using Fenrerix.Common.Targets;
using Fenrerix.MacOS.NativeWrappers;
using Microsoft.Extensions.Logging;

namespace Fenrerix.MacOS.DataSource;

/// <summary>
/// Forwards one kind of native event (app unresponsive, asset, network adapter, network, service,
/// system update, system crash) to the router under its log name, but only while collection is
/// enabled when the event arrives. The kinds differ only in event type, hook pair and log name.
/// </summary>
public class NativeEventsDataSource<TEvent> : IDataSource where TEvent : IIntelligenceEvent
{
    private const string ActionName = "snapshot";

    private readonly string _logName;
    private readonly Action<INativeEventHooks, EventHandler<TEvent>> _addHandler;
    private readonly Action<INativeEventHooks, EventHandler<TEvent>> _removeHandler;
    private readonly INativeEventHooks _nativeEventHooks;
    private readonly EventHandler<TEvent> _eventHandler;
    private readonly IEventRouter _eventRouter;
    private readonly ILogger<IDataSource> _logger;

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
        _logger = logger;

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

    /// <summary>
    /// Routing exceptions are logged and swallowed so they never reach the native hook's caller.
    /// </summary>
    private void ProcessEvent(TEvent nativeEvent)
    {
        _logger.LogInformation("New {logName} event: {nativeEvent}", _logName, nativeEvent);
        try
        {
            if (!_eventRouter.TryRouteToForwarder(_logName, ActionName, nativeEvent))
            {
                _logger.LogInformation("Failed to route log {logName} to forwarder.", _logName);
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Error processing {logName} event", _logName);
            _logger.LogDebug(e, "Error Message: ");
        }
    }
}
