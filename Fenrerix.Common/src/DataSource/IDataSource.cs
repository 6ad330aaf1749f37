/*
 * A module that also exposes the name of its configured source.
 */
namespace Fenrerix.Common.DataSource
{
   public interface IDataSource : IFenrerixModule
   {
      string SourceName { get; }
   }
}
