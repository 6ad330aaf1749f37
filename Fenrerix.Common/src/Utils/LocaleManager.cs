using System.Globalization;

namespace Fenrerix.Common.Utils
{
   public static class LocaleManager
   {
      /// <summary>
      /// Sets the culture of the current thread and the default culture of every new thread.
      /// </summary>
      public static void SetLocale(CultureInfo culture)
      {
         CultureInfo.CurrentCulture = culture;
         CultureInfo.CurrentUICulture = culture;
         CultureInfo.DefaultThreadCurrentCulture = culture;
         CultureInfo.DefaultThreadCurrentUICulture = culture;
      }
   }
}
