/*
 * Fills an out parameter with event decoration attributes.
 */
namespace Fenrerix.Common.Utils
{
   public interface IEventDecorationAttributesGetter
   {
      void GetDecoration(out EventDecorationAttributes attributes);
   }
}
