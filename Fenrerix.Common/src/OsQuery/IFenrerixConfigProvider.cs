using System;
using Fenrerix.Common.OsQuery.ExtensionConfig;

namespace Fenrerix.Common.OsQuery
{
   /// <summary>
   /// Holds both the agent config and the extension config, all settable by callers.
   /// </summary>
   public interface IFenrerixConfigProvider : IFenrerixModule
   {
      /// <summary>
      /// Raised with a bool; FenrerixEnabled holds the current value.
      /// </summary>
      event EventHandler<bool> FenrerixStatusChanged;

      FenrerixConfig FenrerixConfig { get; set; }

      ExtensionConfig.ExtensionConfig ExtensionConfig { get; set; }

      string OsQueryConfig { get; set; }

      bool FenrerixEnabled { get; set; }

      long FenrerixEnabledTimestamp { get; set; }
   }
}
