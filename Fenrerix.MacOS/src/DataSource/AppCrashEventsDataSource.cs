/*
 * Passes macOS application-crash events from the native hooks to the event router. One handler
 * delegate, created in the constructor, forwards each event to ProcessEvent while Fenrerix is
 * enabled in config. StartAsync attaches that handler to the hooks and StopAsync detaches it.
 * ProcessEvent drops events unless the type is "apps" and the name is the crash name. It logs each
 * accepted event and routes it under fixed log and action names. Exceptions are caught and logged,
 * so failures never reach the code that raised the event.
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

public class AppCrashEventsDataSource : IDataSource, IFenrerixModule
{
    const string LogName = "macos_appcrash";
    const string ActionName = "snapshot";


    private readonly INativeEventHooks _nativeEventHooks;
    /// <summary>
    /// Kept in a field because unsubscribing needs the exact delegate instance that was subscribed.
    /// </summary>
    private readonly EventHandler<AppCrashEvent> _appCrashEventHandler;
    private readonly IEventRouter _eventRouter;
    private readonly IFenrerixConfigProvider _fenrerixConfigProvider;
    private readonly ILogger<IDataSource> _logger;

    public AppCrashEventsDataSource(IFenrerixConfigProvider fenrerixConfigProvider, INativeEventHooks nativeEventHooks, IEventRouter eventRouter, ILogger<IDataSource> logger)
    {
        _fenrerixConfigProvider = fenrerixConfigProvider;
        _nativeEventHooks = nativeEventHooks;
        _eventRouter = eventRouter;
        _logger = logger;

        _appCrashEventHandler = new((_, appCrashEvent) =>
        {
            // This is evaluated per event rather than at subscription, so a config change takes
            // effect without restarting the source.
            if (_fenrerixConfigProvider.FenrerixEnabled)
            {
                ProcessEvent(appCrashEvent);
            }
        });
    }

    public string SourceName => "inProcSymbol";

    public string Name => "vellatro_macos_app_crash_events";

    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.AddAppCrashEventHandler(_appCrashEventHandler);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.RemoveAppCrashEventHandler(_appCrashEventHandler);
        return Task.CompletedTask;
    }

    private void ProcessEvent(AppCrashEvent appCrashEvent)
    {
        if (!ShouldProcessEvent(appCrashEvent))
        {
            return;
        }
        _logger.LogInformation("New App Crash event: {appCrashEvent}", appCrashEvent);
        try
        {
            // When the router declines the event, it is logged at information level and then
            // dropped.
            if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, appCrashEvent))
            {
                _logger.LogInformation($"Failed to route log {LogName} to forwarder.");
            }
        }
        catch (Exception e)
        {
            _logger.LogError($"Error processing App Crash Event");
            _logger.LogDebug(e, $"Error Message: ");

        }
    }

    private bool ShouldProcessEvent(AppCrashEvent appCrashEvent)
    {
        // These are ordinal, case-sensitive matches; any other type or name, including null, makes
        // the event be ignored.
        if (appCrashEvent.EventType != "apps") return false;
        if (appCrashEvent.EventName != "Application Crash") return false;

        return true;
    }
}
