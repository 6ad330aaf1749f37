/*
 * Builds a generic host from the appsettings files, binds the option sections, registers the
 * Worker and the data-source, data-target and utility services, and uses Serilog for logging. Main
 * logs a banner, starts the host without waiting for it, and then hands the main thread to the
 * native main loop when one is registered. A Ctrl-C handler stops the host, then exits that loop
 * and disposes the host. Worker starts the config provider and writes the mixed-mode config before
 * starting every data source and target together, and stops the modules before the config
 * provider.
 */
using Serilog;
using Fenrerix.Common;
using Fenrerix.Common.HubClient;
using Fenrerix.Common.Logging;
using Fenrerix.Common.OsQuery;
using Fenrerix.MacOS.Bootstrap;
using Fenrerix.Common.Options;
using Fenrerix.MacOS.NativeWrappers;
using Fenrerix.MacOS.Utils;
using Serilog.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Fenrerix.Common.Utils;

namespace Fenrerix
{
    [ExcludeFromCodeCoverage]
    internal class Program
    {
        private static void Main(string[] args)
        {

            // The host is built first because the banner logger is resolved from its services.
            var host = CreateHostBuilder().Build();

            LogStartHeader(host);

            LocaleManager.SetLocale(CultureInfo.InvariantCulture);

            // The returned task is not awaited, so Main goes on to attach the Ctrl-C handler and
            // enter the main loop while the modules start.
            host.StartAsync();

            Console.CancelKeyPress += async (_, eventArgs) =>
            {
                // Cancelling the default action keeps the process alive long enough for the
                // asynchronous stop below to finish.
                eventArgs.Cancel = true;
                // The host is taken and cleared at once, so a second Ctrl-C, during the stop or
                // after it, finds none and leaves the stop to the first.
                var stoppingHost = Interlocked.Exchange(ref host, null);
                if (stoppingHost != null)
                {
                    Console.WriteLine("CTR-C detected...");
                    await stoppingHost.StopAsync();
                    // The main loop is exited only after StopAsync completes, so the modules are
                    // already stopped when it returns.
                    stoppingHost.Services.GetService<INativeMainLoopApi>()?.ExitMainLoop();
                    stoppingHost.Dispose();
                }
            };
            // If no INativeMainLoopApi is registered, the call is skipped and Main returns right
            // after starting the host.
            host.Services.GetService<INativeMainLoopApi>()?.InitMainLoop();

        }

        private static void LogStartHeader(IHost host)
        {

            // The banner parts go in as structured arguments, so the message template itself stays
            // constant.
            string prefixFmt = "\n" + "\n" + "*******************************************************" + "\n";
            string startedStr = "********************* Starting FENRERIX *******************";
            string suffixFmt = "\n" + "*******************************************************" + "\n";

            host.Services
                .GetService<ILogger<Program>>()?
                .LogInformation("{prefixFmt}{startedStr}{suffixFmt}", prefixFmt, startedStr, suffixFmt);
        }

        private static IHostBuilder CreateHostBuilder()
        {
            string appName = Environment.ProcessPath;
            string baseDirectory = AppContext.BaseDirectory;

            // When launched through the dotnet host, ProcessPath names the launcher, so the app's
            // base directory is used instead. Example: base directory "/opt/app/" gives
            // Path.GetDirectoryName "/opt/app", and a native process path "/opt/app/fenrerix"
            // gives the same folder. The check matches "dotnet" anywhere in the path,
            // case-sensitively.
            if (appName.Contains("dotnet"))
            {
                appName = baseDirectory;
            }

            return Host
                .CreateDefaultBuilder()
                .ConfigureHostConfiguration(configHost =>
                {
                    var dotnetEnvironment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");

                    _ = configHost.SetBasePath(Path.GetDirectoryName(appName));
                    // appsettings.json is required, so building the host fails without it. The
                    // environment file is optional and overrides it. If DOTNET_ENVIRONMENT is
                    // unset the name becomes "appsettings..json", which is normally absent and
                    // simply skipped.
                    _ = configHost.AddJsonFile("appsettings.json", optional: false);
                    _ = configHost.AddJsonFile($"appsettings.{dotnetEnvironment}.json", optional: true);
                })
                .UseContentRoot(Path.GetDirectoryName(baseDirectory))
                .ConfigureServices((hostingContext, services) =>
                {

                    // Each options type is bound to a configuration section of the same name.
                    _ = services.Configure<NativeEventSamplingFrequencies>(hostingContext.Configuration.GetSection("NativeEventSamplingFrequencies"));
                    _ = services.Configure<DataStoreOptions>(hostingContext.Configuration.GetSection("DataStoreOptions"));
                    _ = services.Configure<OsQueryOptions>(hostingContext.Configuration.GetSection("OsQueryOptions"));
                    _ = services.Configure<UdsCommunicationSettings>(hostingContext.Configuration.GetSection("UdsCommunicationSettings"));
                    _ = services.Configure<HubSettings>(hostingContext.Configuration.GetSection("HubSettings"));
                    _ = services.Configure<IntelligenceOptions>(hostingContext.Configuration.GetSection("IntelligenceOptions"));
                    _ = services.Configure<NativeCacheOptions>(hostingContext.Configuration.GetSection("NativeCacheOptions"));
                    _ = services.Configure<MixedModeOptions>(hostingContext.Configuration.GetSection("MixedModeOptions"));
                    _ = services.Configure<ForwarderOptions>(hostingContext.Configuration.GetSection("ForwarderOptions"));
                    _ = services.Configure<FenrerixDisablementOptions>(hostingContext.Configuration.GetSection("FenrerixDisablementOptions"));
                    _ = services.AddHostedService<Worker>();

                    _ = UtilsConfig.ConfigureUtils(services);
                    _ = DataSourceConfig.ConfigureDataSources(services);
                    _ = DataTargetConfig.ConfigureDataTargets(services);

                })
                .UseSerilog((hostContext, builder, loggerConfiguration) =>
                {
                    // If no sink is registered, the result is null and the static
                    // NativeLoggerInstance keeps its value. A sink of another type makes the cast
                    // throw.
                    var nativeLogger = (NativeLogger)builder.GetService<ILogEventSink>();
                    if (nativeLogger != null)
                    {
                        LoggerConfigurationExtension.NativeLoggerInstance = nativeLogger;
                    }
                    // With writeToProviders false, events are not forwarded to other
                    // Microsoft.Extensions.Logging providers. With preserveStaticLogger false, the
                    // configured logger also replaces Serilog's static Log.Logger.
                    _ = loggerConfiguration.ReadFrom.Configuration(hostContext.Configuration).Enrich.FromLogContext();
                }, writeToProviders: false, preserveStaticLogger: false);
        }
    }

    [ExcludeFromCodeCoverage]
    public class Worker : IHostedService
    {
        private readonly IFenrerixConfigProvider fenrerixConfigProvider;
        /// <summary>
        /// Holds every data source followed by every data target, so both kinds start and stop the
        /// same way.
        /// </summary>
        private readonly List<IFenrerixModule> fenrerixModules;
        private readonly ILogger<Worker> logger;
        private readonly IVersionUtils versionUtils;
        private readonly IMixedModeController mixedModeController;

        public Worker(IEnumerable<Common.DataSource.IDataSource> dataSources,
                      IEnumerable<IDataTarget> dataTargets,
                      IFenrerixConfigProvider fenrerixConfigProvider,
                      IVersionUtils versionUtils,
                      IMixedModeController mixedModeController,
                      ILogger<Worker> logger)
        {
            fenrerixModules = [];
            fenrerixModules.AddRange(dataSources);
            fenrerixModules.AddRange(dataTargets);
            this.fenrerixConfigProvider = fenrerixConfigProvider;
            this.versionUtils = versionUtils;
            this.mixedModeController = mixedModeController;
            this.logger = logger;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Starting FENRERIX modules ...");

            // The config provider is started and awaited before any module, and the mixed-mode
            // config is written before the modules start too.
            await fenrerixConfigProvider.StartAsync(cancellationToken);

            await mixedModeController.WriteConfigAsync(cancellationToken);

            var startTasks = new List<Task>();
            var lockList = new object();
            // Parallel.ForEach only runs the StartAsync calls concurrently. The lock is needed
            // because List is not thread-safe, and the order of tasks in the list varies from run
            // to run.
            _ = Parallel.ForEach(fenrerixModules, module =>
            {
                logger.LogInformation("Starting module: {fenrerixModule} ...", module.GetType());
                var task = module.StartAsync(cancellationToken);
                lock (lockList)
                {
                    startTasks.Add(task);
                }
            });

            // WhenAll waits for every module and throws if any start fails, in which case the
            // version line below is not logged.
            await Task.WhenAll(startTasks);

            LogAssemblyVersionInfo();
            logger.LogInformation("FENRERIX modules started.");

        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Stopping FENRERIX modules ...");

            var stopTasks = new List<Task>();
            var lockList = new object();
            _ = Parallel.ForEach(fenrerixModules, module =>
            {
                logger.LogInformation("Stopping module: {fenrerixModule} ...", module.GetType());
                var task = module.StopAsync(cancellationToken);
                lock (lockList)
                {
                    stopTasks.Add(task);
                }
            });

            // The config provider is stopped only after all modules have stopped, which reverses
            // the start order.
            await Task.WhenAll(stopTasks);
            await fenrerixConfigProvider.StopAsync(cancellationToken);

            logger.LogInformation("FENRERIX modules stopped.");

        }

        private void LogAssemblyVersionInfo()
        {
            logger.LogInformation("Fenrerix Agent Info => {fenrerixVersion}", versionUtils.GetFormattedVersionInfo());
        }
    }
}
