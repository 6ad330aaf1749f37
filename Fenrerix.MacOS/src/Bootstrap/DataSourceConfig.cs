/*
 * Registers the full set of macOS data sources as IDataSource singletons: seven concrete types,
 * seven generic native-event sources built by one helper, and the native log collector. Resolving
 * IEnumerable<IDataSource> yields all fifteen in registration order. Nothing is created here; each
 * instance is built on first resolve.
 */
using Fenrerix.Common.DataSource;
using Fenrerix.MacOS.DataSource;
using Fenrerix.MacOS.NativeWrappers;
using Microsoft.Extensions.DependencyInjection;

namespace Fenrerix.MacOS.Bootstrap;

/// <summary>
/// Registers every data source; the Worker starts and stops each IDataSource.
/// </summary>
public static class DataSourceConfig
{
    public static IServiceCollection ConfigureDataSources(IServiceCollection services)
    {
        services.AddSingleton<IDataSource, AppChangeEventsDataSource>();
        services.AddSingleton<IDataSource, AppCrashEventsDataSource>();
        services.AddSingleton<IDataSource, AppHangEventsDataSource>();
        services.AddSingleton<IDataSource, DevicePerfEventsDataSource>();
        services.AddSingleton<IDataSource, UserEventsDataSource>();
        services.AddSingleton<IDataSource, ProcessEventsDataSource>();
        services.AddSingleton<IDataSource, ResourceConsumerEventsDataSource>();
        // The kind string feeds both names, e.g. "asset" gives the name
        // "vellatro_macos_asset_events" and the log name "macos_asset"; the two lambdas pick the
        // matching add and remove hooks for that event type.
        AddNativeEventsDataSource<AppUnresponsiveEvent>(services, "app_unresponsive",
            (hooks, handler) => hooks.AddAppUnresponsiveEventHandler(handler), (hooks, handler) => hooks.RemoveAppUnresponsiveEventHandler(handler));
        AddNativeEventsDataSource<AssetEvent>(services, "asset",
            (hooks, handler) => hooks.AddAssetEventHandler(handler), (hooks, handler) => hooks.RemoveAssetEventHandler(handler));
        AddNativeEventsDataSource<NetworkAdapterEvent>(services, "network_adapter",
            (hooks, handler) => hooks.AddNetworkAdapterEventHandler(handler), (hooks, handler) => hooks.RemoveNetworkAdapterEventHandler(handler));
        AddNativeEventsDataSource<NetworkEvent>(services, "network",
            (hooks, handler) => hooks.AddNetworkEventHandler(handler), (hooks, handler) => hooks.RemoveNetworkEventHandler(handler));
        AddNativeEventsDataSource<ServiceEvent>(services, "service",
            (hooks, handler) => hooks.AddServiceEventHandler(handler), (hooks, handler) => hooks.RemoveServiceEventHandler(handler));
        AddNativeEventsDataSource<SystemUpdateEvent>(services, "system_update",
            (hooks, handler) => hooks.AddSystemUpdateEventHandler(handler), (hooks, handler) => hooks.RemoveSystemUpdateEventHandler(handler));
        AddNativeEventsDataSource<SystemCrashEvent>(services, "system_crash",
            (hooks, handler) => hooks.AddSystemCrashEventHandler(handler), (hooks, handler) => hooks.RemoveSystemCrashEventHandler(handler));
        // The collector is registered under its own interface and then forwarded to IDataSource,
        // so both resolve one shared instance instead of two.
        services.AddSingleton<ILibMacOSNativeLogsCollector, LibMacOSNativeLogsCollector>();
        services.AddSingleton<IDataSource>(provider => provider.GetRequiredService<ILibMacOSNativeLogsCollector>());
        return services;
    }

    private static void AddNativeEventsDataSource<TEvent>(IServiceCollection services, string kind,
        Action<INativeEventHooks, EventHandler<TEvent>> addHandler, Action<INativeEventHooks, EventHandler<TEvent>> removeHandler)
    {
        // ActivatorUtilities uses the four given values for the constructor parameters they match
        // and resolves the rest (config provider, hooks, router, logger) from the container.
        services.AddSingleton<IDataSource>(provider => ActivatorUtilities.CreateInstance<NativeEventsDataSource<TEvent>>(provider,
            $"vellatro_macos_{kind}_events", $"macos_{kind}", addHandler, removeHandler));
    }
}
