/*
 * Table-level storage contract in which each operation takes the table definition it applies to.
 * It covers setup, inserts, raw and parameterized queries and commands, vacuuming, deletion by
 * keys and row counts.
 */
using Fenrerix.Common.OsQuery.ExtensionConfig;

namespace Fenrerix.Common.Store
{
   public interface IDataStore
   {
      Task InitializeAsync(IEnumerable<TableDefinition> tableDefinitions, CancellationToken cancellationToken);

      Task InsertAsync(TableDefinition tableDefinition, IDictionary<string, object> data, CancellationToken cancellationToken);

      /// <summary>
      /// Each row comes back as a string-to-string map.
      /// </summary>
      Task<List<Dictionary<string, string>>> QueryAsync(TableDefinition tableDefinition, string selectStatement, CancellationToken cancellationToken);

      Task<int> ExecuteNonQueryAsync(TableDefinition tableDefinition, string commandText, CancellationToken cancellationToken);

      Task VacuumAsync(TableDefinition tableDefinition, CancellationToken cancellationToken);

      Task DeleteAsync(TableDefinition tableDefinition, List<string> keyList, CancellationToken cancellationToken);

      Task<int> GetRowCountAsync(TableDefinition tableDefinition, CancellationToken cancellationToken);

      /// <summary>
      /// As above, with the statement's values passed as named parameters.
      /// </summary>
      Task<List<Dictionary<string, string>>> QueryAsync(TableDefinition tableDefinition, string selectStatement, IDictionary<string, object> parameters, CancellationToken cancellationToken);

      /// <summary>
      /// Like the plain overload, except that the command's values are passed as named parameters
      /// instead of in the text.
      /// </summary>
      Task<int> ExecuteNonQueryAsync(TableDefinition tableDefinition, string commandText, IDictionary<string, object> parameters, CancellationToken cancellationToken);
   }
}
