/*
 * Base class for data sources that holds the data store, config provider and logger, and gives
 * derived sources helpers to create their tables from the matching source definition, empty a
 * table, and log thread details. The lifecycle methods stay abstract, so each derived source
 * decides when to call these helpers.
 */
using Fenrerix.Common.OsQuery;
using Fenrerix.Common.Store;
using Microsoft.Extensions.Logging;

namespace Fenrerix.Common.DataSource
{
   public abstract class BaseDataSource : IDataSource
   {
      protected BaseDataSource(IDataStore dataStore, IFenrerixConfigProvider fenrerixConfigProvider, ILogger<IDataSource> logger)
      {
         DataStore = dataStore;
         FenrerixConfigProvider = fenrerixConfigProvider;
         Logger = logger;
      }

      protected ILogger<IDataSource> Logger { get; }

      protected IFenrerixConfigProvider FenrerixConfigProvider { get; }

      protected IDataStore DataStore { get; }

      public virtual string Name => nameof(BaseDataSource);

      public abstract string SourceName { get; }

      public abstract Task ReloadAsync(CancellationToken cancellationToken);

      public abstract Task StartAsync(CancellationToken cancellationToken);

      public abstract Task StopAsync(CancellationToken cancellationToken);

      protected async Task InitializeDataSourceAsync(CancellationToken cancellationToken)
      {
         // Single throws if no source, or more than one, matches SourceName ignoring case, so the
         // configuration must hold exactly one such entry.
         var sourceConfig = FenrerixConfigProvider.ExtensionConfig.Sources.Single(x => x.Name.Equals(SourceName, StringComparison.OrdinalIgnoreCase));
         await DataStore.InitializeAsync(sourceConfig.TableDefinitions, cancellationToken);
      }

      protected async Task CleanupDataSourceAsync(CancellationToken cancellationToken)
      {
         // This lookup uses Name, not SourceName, and an exact, case-sensitive match; unless a
         // derived class overrides Name, it searches for "BaseDataSource".
         var tableDefinition = FenrerixConfigProvider.ExtensionConfig.FindTableDefinition(Name);

         if (tableDefinition is null)
         {
            Logger.LogCritical("No table definition for {name}", Name);
            // A missing definition is logged and the cleanup is skipped instead of throwing.
            return;
         }

         var sql = $"DELETE FROM {Name}";

         await DataStore.ExecuteNonQueryAsync(tableDefinition, sql, cancellationToken);
      }

      protected void LogCurrentThreadInfo(string context)
      {
         var currentThread = Thread.CurrentThread;
         Logger.LogDebug(
            "[{context}] Thread ID: {ManagedThreadId}, Thread Pool: {IsThreadPoolThread}, Background: {IsBackground}",
            context,
            currentThread.ManagedThreadId,
            currentThread.IsThreadPoolThread,
            currentThread.IsBackground);
      }
   }
}
