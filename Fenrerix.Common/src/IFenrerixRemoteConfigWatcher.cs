/*
 * Declares two contracts: one holds the current remote configuration and raises an event when it
 * changes, and the other writes a configuration asynchronously.
 */
using System;

namespace Fenrerix.Common
{
   public interface IFenrerixRemoteConfigWatcher
   {
      event EventHandler<FenrerixRemoteConfig> FenrerixRemoteConfigChanged;

      FenrerixRemoteConfig CurrentFenrerixRemoteConfig { get; }
   }

   public interface IMixedModeController
   {
      System.Threading.Tasks.Task WriteConfigAsync(System.Threading.CancellationToken cancellationToken);
   }
}
