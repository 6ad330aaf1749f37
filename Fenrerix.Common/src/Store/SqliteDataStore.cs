/*
 * Stores rows for table definitions in SQLite, opening a new connection to the file named by the
 * definition's DataStoreName under the configured folder on every call. Each public operation
 * builds SQL text and goes through RunAsync, which holds a one-slot semaphore across the open, the
 * execute and the read. Calls therefore run one at a time across all files of this instance.
 * InitializeAsync must run for a table before it is written or queried. Identifiers are
 * double-quoted by Quote, and values go in as named parameters.
 */
using Fenrerix.Common.Options;
using Fenrerix.Common.OsQuery.ExtensionConfig;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Fenrerix.Common.Store
{
   /// <summary>
   /// SQLite store: one database file per TableDefinition.DataStoreName under DataStoreOptions.Path.
   /// Calls are serialized, so writers from several threads never meet a locked database.
   /// </summary>
   public class SqliteDataStore : IDataStore
   {
      private readonly string path;
      private readonly ILogger<SqliteDataStore> logger;
      /// <summary>
      /// One slot shared by every database file this instance touches, not one per file.
      /// </summary>
      private readonly SemaphoreSlim semaphore = new(1, 1);

      public SqliteDataStore(IOptions<DataStoreOptions> options, ILogger<SqliteDataStore> logger)
      {
         path = options.Value.Path;
         this.logger = logger;
      }

      public async Task InitializeAsync(IEnumerable<TableDefinition> tableDefinitions, CancellationToken cancellationToken)
      {
         // Creates the folder if it is absent. SQLite creates each database file on its first
         // open.
         Directory.CreateDirectory(path);
         foreach (var table in tableDefinitions)
         {
            // Example: column id of type INTEGER with PrimaryKey true becomes "id" INTEGER PRIMARY
            // KEY, and Required adds NOT NULL. Only a value of true counts; null acts as false.
            var columns = table.ColumnDefinitions.Select(c =>
               $"{Quote(c.Name)} {c.Type}{(c.Required == true ? " NOT NULL" : "")}{(c.PrimaryKey == true ? " PRIMARY KEY" : "")}");
            // IF NOT EXISTS makes repeated initialization harmless, but it leaves an existing
            // table unchanged when the definition gains columns.
            await ExecuteNonQueryAsync(table, $"CREATE TABLE IF NOT EXISTS {Quote(table.Name)} ({string.Join(", ", columns)})", null, cancellationToken);

            foreach (var column in table.ColumnDefinitions.Where(c => c.Index == true))
            {
               // Index names follow idx_<table>_<column>, so target_queue's stored_time gets
               // idx_target_queue_stored_time.
               await ExecuteNonQueryAsync(table,
                  $"CREATE INDEX IF NOT EXISTS {Quote($"idx_{table.Name}_{column.Name}")} ON {Quote(table.Name)} ({Quote(column.Name)})", null, cancellationToken);
            }

            logger.LogDebug("Table {table} ready in {store}", table.Name, table.DataStoreName);
         }
      }

      public Task InsertAsync(TableDefinition tableDefinition, IDictionary<string, object> data, CancellationToken cancellationToken)
      {
         var names = data.Keys.ToList();
         // Columns come from the dictionary keys, and values bind as @p0, @p1 and so on in key
         // order. For example, keys log_name and data give ("log_name", "data") VALUES (@p0, @p1).
         var sql = $"INSERT INTO {Quote(tableDefinition.Name)} ({string.Join(", ", names.Select(Quote))}) " +
                   $"VALUES ({string.Join(", ", names.Select((_, i) => $"@p{i}"))})";
         var parameters = names.Select((name, i) => (name, i)).ToDictionary(x => $"@p{x.i}", x => data[x.name]);
         return ExecuteNonQueryAsync(tableDefinition, sql, parameters, cancellationToken);
      }

      public Task<List<Dictionary<string, string>>> QueryAsync(TableDefinition tableDefinition, string selectStatement, CancellationToken cancellationToken)
      {
         return QueryAsync(tableDefinition, selectStatement, null, cancellationToken);
      }

      public Task<List<Dictionary<string, string>>> QueryAsync(TableDefinition tableDefinition, string selectStatement, IDictionary<string, object> parameters, CancellationToken cancellationToken)
      {
         return RunAsync(tableDefinition, selectStatement, parameters, async command =>
         {
            var rows = new List<Dictionary<string, string>>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
               var row = new Dictionary<string, string>();
               for (var i = 0; i < reader.FieldCount; i++)
               {
                  // Every value comes back as a string and SQL NULL becomes null, so callers parse
                  // numbers themselves, as GetRowCountAsync does.
                  row[reader.GetName(i)] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i));
               }

               rows.Add(row);
            }

            return rows;
         });
      }

      public Task<int> ExecuteNonQueryAsync(TableDefinition tableDefinition, string commandText, CancellationToken cancellationToken)
      {
         return ExecuteNonQueryAsync(tableDefinition, commandText, null, cancellationToken);
      }

      public Task<int> ExecuteNonQueryAsync(TableDefinition tableDefinition, string commandText, IDictionary<string, object> parameters, CancellationToken cancellationToken)
      {
         return RunAsync(tableDefinition, commandText, parameters, command => command.ExecuteNonQueryAsync(cancellationToken));
      }

      public Task VacuumAsync(TableDefinition tableDefinition, CancellationToken cancellationToken)
      {
         return ExecuteNonQueryAsync(tableDefinition, "VACUUM", cancellationToken);
      }

      /// <summary>
      /// Deletes the rows whose primary key is one of the keys.
      /// </summary>
      public async Task DeleteAsync(TableDefinition tableDefinition, List<string> keyList, CancellationToken cancellationToken)
      {
         // Needs a column marked PrimaryKey; First throws when there is none.
         var key = tableDefinition.ColumnDefinitions.First(c => c.PrimaryKey == true).Name;
         // Keys are deleted 500 at a time, each chunk in its own statement with @k0 up to @k499.
         // For example, 1,200 keys make statements of 500, 500 and 200 keys. The chunks share no
         // transaction, so a failure midway leaves the earlier chunks deleted.
         foreach (var chunk in keyList.Chunk(500))
         {
            var parameters = chunk.Select((value, i) => (value, i)).ToDictionary(x => $"@k{x.i}", x => (object)x.value);
            await ExecuteNonQueryAsync(tableDefinition,
               $"DELETE FROM {Quote(tableDefinition.Name)} WHERE {Quote(key)} IN ({string.Join(", ", parameters.Keys)})", parameters, cancellationToken);
         }
      }

      public async Task<int> GetRowCountAsync(TableDefinition tableDefinition, CancellationToken cancellationToken)
      {
         var rows = await QueryAsync(tableDefinition, $"SELECT COUNT(*) AS count FROM {Quote(tableDefinition.Name)}", cancellationToken);
         // COUNT(*) always returns one row, so rows[0] exists even for an empty table.
         return int.Parse(rows[0]["count"]);
      }

      private async Task<T> RunAsync<T>(TableDefinition tableDefinition, string sql, IDictionary<string, object> parameters, Func<SqliteCommand, Task<T>> run)
      {
         // Waits without the caller's token, so cancellation takes effect only once the command
         // runs.
         await semaphore.WaitAsync();
         try
         {
            await using var connection = new SqliteConnection($"Data Source={Path.Combine(path, tableDefinition.DataStoreName)}");
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            // Null parameters mean none, and a null value binds as SQL NULL through DBNull.
            foreach (var parameter in parameters ?? new Dictionary<string, object>())
            {
               command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }

            return await run(command);
         }
         finally
         {
            semaphore.Release();
         }
      }

      /// <summary>
      /// Doubles any embedded double quote, so a"b becomes "a""b".
      /// </summary>
      private static string Quote(string identifier) => $"\"{identifier.Replace("\"", "\"\"")}\"";
   }
}
