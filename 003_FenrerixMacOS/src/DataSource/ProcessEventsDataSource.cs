using Fenrerix.Common.DataSource;
using Fenrerix.Common.OsQuery;
using Fenrerix.Common.Targets;
using Fenrerix.MacOS.NativeWrappers;
using Microsoft.Extensions.Logging;

namespace Fenrerix.MacOS.DataSource;

/// <summary>
/// Forwards process start, exit, foreground and background events as "added" records under the
/// log name of their pair, while collection is enabled; the event processor pairs them.
/// </summary>
public class ProcessEventsDataSource : IDataSource
{
    private const string ActionName = "added";

    private readonly INativeEventHooks _nativeEventHooks;
    private readonly EventHandler<ProcessEvent> _processEventHandler;
    private readonly IEventRouter _eventRouter;
    private readonly ILogger<IDataSource> _logger;

    public ProcessEventsDataSource(IFenrerixConfigProvider fenrerixConfigProvider, INativeEventHooks nativeEventHooks,
        IEventRouter eventRouter, ILogger<IDataSource> logger)
    {
        _nativeEventHooks = nativeEventHooks;
        _eventRouter = eventRouter;
        _logger = logger;

        _processEventHandler = (_, processEvent) =>
        {
            if (fenrerixConfigProvider.FenrerixEnabled)
            {
                ProcessEventAsync(processEvent);
            }
        };
    }

    public string SourceName => "inProcSymbol";

    public string Name => "vellatro_macos_process_events";

    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.AddProcessEventHandler(_processEventHandler);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.RemoveProcessEventHandler(_processEventHandler);
        return Task.CompletedTask;
    }

    private void ProcessEventAsync(ProcessEvent processEvent)
    {
        // Event types outside start, exit, foreground and background have no log name and are not forwarded.
        var logName = processEvent.GetLogName();
        if (string.IsNullOrEmpty(logName))
        {
            return;
        }

        processEvent.LogNewEvent(_logger);
        try
        {
            if (!_eventRouter.TryRouteToForwarder(logName, ActionName, processEvent))
            {
                _logger.LogInformation("Failed to route log {logName} to forwarder.", logName);
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Error processing Process Event");
            _logger.LogDebug(e, "Error Message: ");
        }
    }
}
