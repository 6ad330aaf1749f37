/*
 * Splits each resource-use sample into separate routed records under one log name, while the base
 * class supplies the hook wiring and the enabled check.
 */
using Fenrerix.Common.DataSource;
using Fenrerix.Common.OsQuery;
using Fenrerix.Common.Targets;
using Fenrerix.MacOS.NativeWrappers;
using Microsoft.Extensions.Logging;

namespace Fenrerix.MacOS.DataSource;

/// <summary>
/// Forwards each resource-use sample as the device record and one record per app, while collection
/// is enabled.
/// </summary>
public class ResourceConsumerEventsDataSource : NativeEventsDataSource<ResourceConsumerEvent>
{
    private const string LogName = "macos_resource_consumption";

    public ResourceConsumerEventsDataSource(IFenrerixConfigProvider fenrerixConfigProvider, INativeEventHooks nativeEventHooks,
        IEventRouter eventRouter, ILogger<IDataSource> logger)
        : base("vellatro_macos_resource_consumer_events", LogName, (hooks, handler) => hooks.AddResourceConsumerEventHandler(handler),
            (hooks, handler) => hooks.RemoveResourceConsumerEventHandler(handler), fenrerixConfigProvider, nativeEventHooks, eventRouter, logger)
    {
    }

    /// <summary>
    /// Replaces the base handling, which would cast the whole sample to one record. A sample with
    /// three app entries makes four Route calls, device first; each Route catches its own errors,
    /// so one failed record does not stop the rest.
    /// </summary>
    protected override void ProcessEvent(ResourceConsumerEvent resourceConsumerEvent)
    {
        Logger.LogInformation("New resource consumer event: {resourceConsumerEvent}", resourceConsumerEvent);
        Route(LogName, "snapshot", resourceConsumerEvent.DeviceConsumerEvent);
        foreach (var appConsumerEvent in resourceConsumerEvent.AppConsumerEvents)
        {
            Route(LogName, "snapshot", appConsumerEvent);
        }
    }
}
