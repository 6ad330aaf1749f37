using System.Collections.Generic;

namespace Fenrerix.Common.Targets
{
   /// <summary>
   /// Adds or changes entries in an event's attribute map in place.
   /// </summary>
   public interface IEventDecorator
   {
      void Decorate(Dictionary<string, string> attributes);
   }
}
