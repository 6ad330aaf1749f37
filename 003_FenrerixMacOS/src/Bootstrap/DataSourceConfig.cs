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
        services.AddSingleton<ILibMacOSNativeLogsCollector, LibMacOSNativeLogsCollector>();
        services.AddSingleton<IDataSource>(provider => provider.GetRequiredService<ILibMacOSNativeLogsCollector>());
        return services;
    }
}
