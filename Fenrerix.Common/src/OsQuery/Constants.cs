/*
 * Fixed string keys for config, logger and table.
 */
namespace Fenrerix.Common.OsQuery
{
   public static class Constants
   {
      public const string Config = "config";
      public const string Logger = "logger";
      public const string Table = "table";
   }
}
