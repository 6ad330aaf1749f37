namespace Fenrerix.Common.Targets
{
   /// <summary>
   /// Tries to route an event, by log and action, to a forwarder.
   /// </summary>
   public interface IEventRouter
   {
      bool TryRouteToForwarder(string logName, string action, IIntelligenceEvent intelligenceEvent);
   }
}
