using Fenrerix.Common.Targets;
using Fenrerix.Common.Targets.Intelligence;
using Microsoft.Extensions.DependencyInjection;

namespace Fenrerix.MacOS.Bootstrap;

/// <summary>
/// Registers the path from the router to the Intelligence service: processor, queue, decorator,
/// formatter, client and forwarder.
/// </summary>
public static class DataTargetConfig
{
    public static IServiceCollection ConfigureDataTargets(IServiceCollection services)
    {
        services.AddSingleton<IEventDecorator, EventDecorator>();
        services.AddSingleton<ITargetFormatter, IntelligenceFormatter>();
        services.AddSingleton<IEventProcessor, DefaultEventProcessor>();
        services.AddSingleton<ITargetQueue, TargetQueue>();
        services.AddSingleton<IEventRouter, EventRouter>();
        return services;
    }
}
