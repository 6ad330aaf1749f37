/*
 * Polls the remote configuration on a background task that the constructor starts, and keeps the
 * latest answer whose FenrerixEnabled differs from the current one. Dispose cancels the token,
 * which ends the pending wait and the loop. Subscribers to FenrerixRemoteConfigChanged are called
 * on the polling task, after CurrentFenrerixRemoteConfig already holds the new answer.
 */
using Fenrerix.Common.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Fenrerix.Common
{
   /// <summary>
   /// Polls the remote configuration from creation to disposal; an answer that differs from the current
   /// one becomes current and raises FenrerixRemoteConfigChanged. Starts with collection disabled.
   /// </summary>
   public sealed class FenrerixRemoteConfigWatcher : IFenrerixRemoteConfigWatcher, IDisposable
   {
      private readonly CancellationTokenSource cancellation = new();

      public FenrerixRemoteConfigWatcher(IFenrerixRemoteConfigProvider remoteConfigProvider, IOptions<IntelligenceOptions> options,
         ILogger<FenrerixRemoteConfigWatcher> logger)
      {
         // The interval is clamped to at least one second: a setting of 0 or below gives 1 second,
         // and 30 gives 30 seconds.
         var interval = TimeSpan.FromSeconds(Math.Max(1, options.Value.RemoteConfigPollIntervalInSeconds));
         _ = Task.Run(async () =>
         {
            while (!cancellation.IsCancellationRequested)
            {
               try
               {
                  var config = await remoteConfigProvider.GetConfig();
                  // A null answer is ignored, and answers are compared on FenrerixEnabled alone.
                  // Because the starting value has FenrerixEnabled false, a first answer of false
                  // raises nothing.
                  if (config != null && config.FenrerixEnabled != CurrentFenrerixRemoteConfig.FenrerixEnabled)
                  {
                     logger.LogInformation("Remote config changed: FenrerixEnabled = {enabled}", config.FenrerixEnabled);
                     CurrentFenrerixRemoteConfig = config;
                     FenrerixRemoteConfigChanged?.Invoke(this, config);
                  }

                  // Cancelling during this wait throws, and the first catch swallows it silently
                  // so the loop can exit.
                  await Task.Delay(interval, cancellation.Token);
               }
               catch (Exception) when (cancellation.IsCancellationRequested)
               {
               }
               catch (Exception ex) when (!cancellation.IsCancellationRequested)
               {
                  logger.LogError("Error polling the remote config: {error}", ex.Message);
               }
            }
         });
      }

      public event EventHandler<FenrerixRemoteConfig> FenrerixRemoteConfigChanged;

      public FenrerixRemoteConfig CurrentFenrerixRemoteConfig { get; private set; } = new();

      public void Dispose()
      {
         cancellation.Cancel();
      }
   }
}
