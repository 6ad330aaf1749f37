using System.Collections.Generic;

namespace Fenrerix.Common.Targets
{
   /// <summary>
   /// An event that can give its data as a string dictionary.
   /// </summary>
   public interface IIntelligenceEvent
   {
      Dictionary<string, string> DataDictionary();
   }
}
