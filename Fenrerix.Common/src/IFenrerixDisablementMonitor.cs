/*
 * Reports a disabled flag and signals, with a bool, when it changes.
 */
using System;

namespace Fenrerix.Common
{
   public interface IFenrerixDisablementMonitor
   {
      bool Disabled { get; }
      event EventHandler<bool> DisablementStateChanged;
   }
}
