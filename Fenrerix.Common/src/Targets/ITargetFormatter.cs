using System.Collections.Generic;

namespace Fenrerix.Common.Targets
{
   /// <summary>
   /// Turns a batch of string-keyed records into one byte array.
   /// </summary>
   public interface ITargetFormatter
   {
      byte[] Format(IEnumerable<Dictionary<string, string>> data);
   }
}
