using Fenrerix.Common;
using Fenrerix.Common.Targets;
using Fenrerix.Common.Targets.Intelligence;
using Fenrerix.Common.UemClient;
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
        foreach (var name in new[] { "uem", "deployment", "accessToken", "eventProxy", "config" })
        {
            services.AddHttpClient(name);
        }

        services.AddSingleton<IIntelligenceAuthTokenProvider, IntelligenceAuthTokenProvider>();
        // One client serves both sending and the remote config, so they share its token and deployment cache.
        services.AddSingleton<IntelligenceClient>();
        services.AddSingleton<IEventProxy>(provider => provider.GetRequiredService<IntelligenceClient>());
        services.AddSingleton<IFenrerixRemoteConfigProvider>(provider => provider.GetRequiredService<IntelligenceClient>());
        services.AddSingleton<IEventDecorator, EventDecorator>();
        services.AddSingleton<ITargetFormatter, IntelligenceFormatter>();
        services.AddSingleton<IEventProcessor, DefaultEventProcessor>();
        services.AddSingleton<ITargetQueue, TargetQueue>();
        services.AddSingleton<IEventRouter, EventRouter>();
        services.AddSingleton<IDataTarget, IntelligenceForwarder>();
        return services;
    }
}
