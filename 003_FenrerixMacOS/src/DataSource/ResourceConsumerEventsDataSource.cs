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
public class ResourceConsumerEventsDataSource : IDataSource
{
    private const string LogName = "macos_resource_consumption";
    private const string ActionName = "snapshot";

    private readonly INativeEventHooks _nativeEventHooks;
    private readonly EventHandler<ResourceConsumerEvent> _resourceConsumerEventHandler;
    private readonly IEventRouter _eventRouter;
    private readonly ILogger<IDataSource> _logger;

    public ResourceConsumerEventsDataSource(IFenrerixConfigProvider fenrerixConfigProvider, INativeEventHooks nativeEventHooks,
        IEventRouter eventRouter, ILogger<IDataSource> logger)
    {
        _nativeEventHooks = nativeEventHooks;
        _eventRouter = eventRouter;
        _logger = logger;

        _resourceConsumerEventHandler = (_, resourceConsumerEvent) =>
        {
            if (fenrerixConfigProvider.FenrerixEnabled)
            {
                ProcessEventAsync(resourceConsumerEvent);
            }
        };
    }

    public string SourceName => "inProcSymbol";

    public string Name => "vellatro_macos_resource_consumer_events";

    public Task ReloadAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.AddResourceConsumerEventHandler(_resourceConsumerEventHandler);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _nativeEventHooks.RemoveResourceConsumerEventHandler(_resourceConsumerEventHandler);
        return Task.CompletedTask;
    }

    private void ProcessEventAsync(ResourceConsumerEvent resourceConsumerEvent)
    {
        _logger.LogInformation("New resource consumer event: {resourceConsumerEvent}", resourceConsumerEvent);
        try
        {
            IEnumerable<IIntelligenceEvent> records = [resourceConsumerEvent.DeviceConsumerEvent, .. resourceConsumerEvent.AppConsumerEvents];
            foreach (var record in records)
            {
                if (!_eventRouter.TryRouteToForwarder(LogName, ActionName, record))
                {
                    _logger.LogInformation("Failed to route log {logName} to forwarder.", LogName);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError("Error processing Resource Consumer Event");
            _logger.LogDebug(e, "Error Message: ");
        }
    }
}
