namespace Fenrerix.Common
{
   /// <summary>
   /// A module that takes records out of the agent, such as the forwarder to the Intelligence service.
   /// </summary>
   public interface IDataTarget : IFenrerixModule
   {
   }
}
