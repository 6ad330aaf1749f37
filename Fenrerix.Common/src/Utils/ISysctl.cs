/*
 * Try-style reads of sysctl keys as a timestamp or a string.
 */
namespace Fenrerix.Common.Utils
{
   public interface ISysctl
   {
      bool TryGetTimestampValue(string key, out long value);

      bool TryGetStringValue(string key, out string value);
   }
}
