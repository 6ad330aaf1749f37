/*
 * Try-style getters for boot and shutdown times as unsigned numbers.
 */
namespace Fenrerix.Common.Utils
{
   public interface IDeviceEventsTimeLog
   {
      bool GetBootTime(out ulong time);

      bool GetShutdownTime(out ulong time);
   }
}
