using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fenrerix.Common.Targets
{
   /// <summary>
   /// Processes a log's action data, returns success, and raises events carrying newly created
   /// data.
   /// </summary>
   public interface IEventProcessor
   {
      event EventHandler<Dictionary<string, string>> NewEventCreated;
      Task<bool> Process(string logName, string actionName, Dictionary<string, string> eventData);
   }
}
