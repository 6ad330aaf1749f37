/*
 * Wires the native library, its event hooks and main loop, device info, the log sink, the hub
 * connection, configuration and storage into the container. Types are only recorded here and built
 * on first resolve, so a service's dependencies need only be registered somewhere in the
 * container, not earlier in this list.
 */
using Fenrerix.Common;
using Fenrerix.Common.HubClient;
using Fenrerix.Common.Logging;
using Fenrerix.Common.OsQuery;
using Fenrerix.Common.Store;
using Fenrerix.Common.Utils;
using Fenrerix.MacOS.HubClient;
using Fenrerix.MacOS.NativeWrappers;
using Fenrerix.MacOS.NativeWrappers.Utils;
using Fenrerix.MacOS.Utils;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;

namespace Fenrerix.MacOS.Bootstrap;

/// <summary>
/// Registers the native library, its hooks, the device utilities, the log sink, the hub client and
/// the collection switch; one singleton each.
/// </summary>
public static class UtilsConfig
{
    public static IServiceCollection ConfigureUtils(IServiceCollection services)
    {
        services.AddSingleton<IMacOSNativeLib, MacOSNativeLib>();
        services.AddSingleton<INativeMainLoopApi, NativeMainLoop>();
        services.AddSingleton<NativeEventHooks>();
        // The concrete type is registered first and the interface forwards to it, so both resolve
        // the same instance; registering the interface with its own type would create a second
        // one.
        services.AddSingleton<INativeEventHooks>(provider => provider.GetRequiredService<NativeEventHooks>());
        services.AddSingleton<IVersionUtils, FenrerixVersionUtils>();
        services.AddSingleton<IDeviceEventsTimeLog, DeviceEventsTimeLog>();
        services.AddSingleton<ISysctl, Sysctl>();
        services.AddSingleton<IEventDecorationAttributesGetter, EventDecorationAttributesGetter>();
        // Registered under Serilog's sink interface, so it is found by code that resolves
        // ILogEventSink, not by its own type.
        services.AddSingleton<ILogEventSink, NativeLogger>();
        services.AddSingleton<IHubTransport, HubTransport>();
        services.AddSingleton<IHubClient, HubClient.HubClient>();
        services.AddSingleton<IFenrerixRemoteConfigWatcher, FenrerixRemoteConfigWatcher>();
        services.AddSingleton<IFenrerixDisablementMonitor, FenrerixDisablementMonitor>();
        services.AddSingleton<IFenrerixConfigProvider, FenrerixConfigProvider>();
        services.AddSingleton<IMixedModeController, MixedModeController>();
        services.AddSingleton<IDataStore, SqliteDataStore>();
        return services;
    }
}
