/*
 * Relays macOS application-hang events from the native hooks to the event router. The constructor
 * creates a single handler that calls ProcessEvent only while the config provider says Fenrerix is
 * enabled. StartAsync registers that handler and StopAsync unregisters it. ProcessEvent filters
 * events by type and name, logs the ones it keeps, and calls TryRouteToForwarder with fixed log
 * and action names. Failures are logged rather than rethrown, so they do not propagate to the
 * event source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Fenrerix.Common;
using Fenrerix.Common.DataSource;
using Fenrerix.Common.OsQuery;
using Fenrerix.Common.Targets;
using Fenrerix.MacOS.NativeWrappers;
using Microsoft.Extensions.Logging;

namespace Fenrerix.MacOS.DataSource;

public class AppHangEventsDataSource : IDataSource, IFenrerixModule
{
    const string LogName = "macos_apphang";
    const string ActionName = "snapshot";

    private readonly INativeEventHooks _nativeEventHooks;
    /// <summary>
    /// Stored so that RemoveAppHangEventHandler receives the very delegate that
    /// AddAppHangEventHandler was given; otherwise removal would not match.
    /// </summary>
    private readonly EventHandler<AppHangEvent> _appHangEventHandler;
    private readonly IEventRouter _eventRouter;
    private readonly IFenrerixConfigProvider _fenrerixConfigProvider;
    private readonly ILogger<IDataSource> _logger;

    public AppHangEventsDataSource(IFenrerixConfigProvider fenrerixConfigProvider, INativeEventHooks nativeEventHooks, IEventRouter eventRouter, ILogger<IDataSource> logger)
    {
        _nativeEventHooks = nativeEventHooks;
        _fenrerixConfigProvider = fenrerixConfigProvider;
        _eventRouter = eventRouter;
        _logger = logger;

        _appHangEventHandler = new((_, appHangEvent) =>
        {
            // This is checked at delivery time, so events arriving while Fenrerix is disabled are
            // discarded, not buffered.
            if (_fenrerixConfigProvider.FenrerixEnabled)
            {
                ProcessEvent(appHangEvent);
            }
        });
    }


    public string SourceName => "inProcSymbol";

    public string Name => "vellatro_macos_app_hang_events";

    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.AddAppHangEventHandler(_appHangEventHandler);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.RemoveAppHangEventHandler(_appHangEventHandler);

        return Task.CompletedTask;
    }

    private void ProcessEvent(AppHangEvent appHangEvent)
    {
        if (!ShouldProcessEvent(appHangEvent))
        {
            return;
        }
        _logger.LogInformation("New App Hang event: {appHangEvent}", appHangEvent);
        try
        {
            // A false result is logged, and the event is then dropped without a retry.
            if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, appHangEvent))
            {
                _logger.LogInformation($"Failed to route log {LogName} to forwarder.");
            }
        }
        catch (Exception e)
        {
            _logger.LogError($"Error processing App Hang Event");
            _logger.LogDebug(e, $"Error Message: ");

        }
    }

    private bool ShouldProcessEvent(AppHangEvent appHangEvent)
    {
        // Both comparisons are case-sensitive and exact, so a null or mismatched value rejects the
        // event.
        if (appHangEvent.EventType != "apps") return false;
        if (appHangEvent.EventName != "Application Hang") return false;

        return true;
    }
}
