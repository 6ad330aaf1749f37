/*
 * Connects native device performance callbacks to the event router while the source is started.
 * The constructor builds a single handler delegate; StartAsync registers it with the native hooks
 * and StopAsync unregisters that same instance. On each callback, the handler checks whether the
 * product is enabled, then filters the event by type and name. Matching events are forwarded under
 * a fixed log name and action. Routing failures and exceptions are logged and not rethrown, so the
 * native callback never sees an error.
 */
using Fenrerix.Common.DataSource;
using Fenrerix.Common.Store;
using Fenrerix.Common.Targets;
using Microsoft.Extensions.DependencyInjection;
using Fenrerix.Common.OsQuery;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Fenrerix.MacOS.NativeWrappers;

namespace Fenrerix.MacOS.DataSource
{
    [ExcludeFromCodeCoverage]
    public class DevicePerfEventsDataSource : BaseDataSource
    {
        private const string LogName = "macos_perf_counters";
        private const string ActionName = "snapshot";
        private readonly INativeEventHooks _nativeEventHooks;
        /// <summary>
        /// Built once in the constructor and stored, so that StopAsync removes exactly the delegate
        /// instance StartAsync added.
        /// </summary>
        private readonly EventHandler<DevicePerfEvent> _devicePerfEventHandler;
        private readonly IEventRouter _eventRouter;

        public DevicePerfEventsDataSource(
            IDataStore dataStore,
            IFenrerixConfigProvider fenrerixConfigProvider,
            INativeEventHooks nativeEventHooks,
            IEventRouter eventRouter,
            ILogger<IDataSource> logger
        ) : base(dataStore, fenrerixConfigProvider, logger)
        {
            _eventRouter = eventRouter;
            _nativeEventHooks = nativeEventHooks;
            _devicePerfEventHandler = (sender, devicePerfEvent) =>
            {
                // The enabled flag is read on every event rather than once at construction, so a
                // later change to it affects events that arrive afterwards.
                if (FenrerixConfigProvider.FenrerixEnabled)
                {
                    // Runs synchronously on the native hook's thread; a slow router delays the callback.
                    ProcessEvent(devicePerfEvent);
                }
            };
        }

        public override string SourceName => "inProcSymbol";
        public override string Name => "vellatro_macos_device_perf_events";

        /// <summary>
        /// Nothing here depends on reloaded configuration, so a reload completes immediately.
        /// </summary>
        public override Task ReloadAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            // Until this runs, no events reach ProcessEvent.
            _nativeEventHooks.AddDevicePerfEventHandler(_devicePerfEventHandler);

            return Task.CompletedTask;
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            // StopAsync passes the same stored delegate that StartAsync added.
            _nativeEventHooks.RemoveDevicePerfEventHandler(_devicePerfEventHandler);

            return Task.CompletedTask;
        }

        private void ProcessEvent(DevicePerfEvent devicePerfEvent)
        {
            if (!ShouldProcessEvent(devicePerfEvent))
            {
                return;
            }

            Logger.LogInformation("New DevicePerf event: {devicePerfEvent}", devicePerfEvent);
            try
            {
                // A false return means the event was not routed; it is logged as an error and
                // dropped.
                if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, devicePerfEvent))
                {
                    Logger.LogError($"Failed to route log {LogName} {ActionName} to forwarder.");
                }
            }
            catch (Exception e)
            {
                // Only a fixed message is logged at error level; the exception itself goes to the
                // debug log.
                Logger.LogError($"Error processing DevicePerf Event");
                Logger.LogDebug(e, "Error Message: ");
            }
        }

        /// <summary>
        /// DevicePerfEvent returns exactly these two constant strings for EventType and EventName,
        /// so every event of that class passes this check.
        /// </summary>
        private bool ShouldProcessEvent(DevicePerfEvent devicePerfEvent)
        {
            return (devicePerfEvent.EventType == "device_performance")
                && (devicePerfEvent.EventName == "Performance Counters");
        }
    }
}
