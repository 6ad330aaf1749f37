using Fenrerix.Common.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Fenrerix.Common.OsQuery
{
   /// <summary>
   /// In mixed mode osquery collects what the native library does not: the bundled osquery
   /// configuration is written to the path in OsQueryOptions for it to read. Otherwise nothing is written.
   /// </summary>
   public class MixedModeController : IMixedModeController
   {
      private readonly IFenrerixConfigProvider configProvider;
      private readonly MixedModeOptions mixedModeOptions;
      private readonly OsQueryOptions osQueryOptions;
      private readonly ILogger<MixedModeController> logger;

      public MixedModeController(IFenrerixConfigProvider configProvider, IOptions<MixedModeOptions> mixedModeOptions,
         IOptions<OsQueryOptions> osQueryOptions, ILogger<MixedModeController> logger)
      {
         this.configProvider = configProvider;
         this.mixedModeOptions = mixedModeOptions.Value;
         this.osQueryOptions = osQueryOptions.Value;
         this.logger = logger;
      }

      public async Task WriteConfigAsync(CancellationToken cancellationToken)
      {
         if (!mixedModeOptions.MixedModeEnabled)
         {
            return;
         }

         Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(osQueryOptions.ConfigPath))!);
         await File.WriteAllTextAsync(osQueryOptions.ConfigPath, configProvider.OsQueryConfig, cancellationToken);
         logger.LogInformation("Mixed mode: osquery configuration written to {path}", osQueryOptions.ConfigPath);
      }
   }
}
