/*
 * Reports the OS platform, OS version, assembly version and file version as strings.
 */
namespace Fenrerix.MacOS.Utils
{
   public interface IVersionUtils
   {
      string GetOSPlatform();

      string GetOSVersion();

      string GetExecutingAssemblyVersion();

      string GetFileVersion();

      string GetFormattedVersionInfo();
   }
}
