/*
 * Reports whether a flag file exists and raises an event when that flips. The constructor reads
 * the file once, then a timer re-reads it every second on a thread-pool thread. Check compares
 * each read with Disabled and raises the event only on a change.
 */
using Fenrerix.Common.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Fenrerix.Common
{
   /// <summary>
   /// The installation is disabled while the flag file named in FenrerixDisablementOptions exists. The
   /// file is checked every second from creation to disposal; a change raises DisablementStateChanged.
   /// </summary>
   public sealed class FenrerixDisablementMonitor : IFenrerixDisablementMonitor, IDisposable
   {
      private readonly string flagFilePath;
      private readonly ILogger<FenrerixDisablementMonitor> logger;
      private readonly Timer timer;

      public FenrerixDisablementMonitor(IOptions<FenrerixDisablementOptions> options, ILogger<FenrerixDisablementMonitor> logger)
      {
         flagFilePath = options.Value.FlagFilePath;
         this.logger = logger;
         // Seeded before the timer starts, so ticks raise nothing until the file appears or
         // disappears.
         Disabled = IsFlagPresent();
         timer = new Timer(_ => Check(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
      }

      public bool Disabled { get; private set; }

      public event EventHandler<bool> DisablementStateChanged;

      public void Dispose()
      {
         timer.Dispose();
      }

      /// <summary>
      /// An empty or null path counts as not disabled, so without a configured path the
      /// installation is never disabled.
      /// </summary>
      private bool IsFlagPresent() => !string.IsNullOrEmpty(flagFilePath) && File.Exists(flagFilePath);

      private void Check()
      {
         var disabled = IsFlagPresent();
         if (disabled != Disabled)
         {
            Disabled = disabled;
            logger.LogInformation("Installation disabled: {disabled} ({flagFile})", disabled, flagFilePath);
            // Raised on the timer thread after Disabled already holds the new value.
            DisablementStateChanged?.Invoke(this, disabled);
         }
      }
   }
}
