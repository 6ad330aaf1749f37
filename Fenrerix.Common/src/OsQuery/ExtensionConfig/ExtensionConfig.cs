/*
 * Configuration model for an osquery extension: its name, versions, socket and plugin names, plus
 * sources that each list providers and table definitions with columns. FindTableDefinition walks
 * these sources in order and returns the first table whose name matches.
 */
namespace Fenrerix.Common.OsQuery.ExtensionConfig
{
   public class ExtensionConfig
   {
      /// <summary>
      /// No default is set, so FindTableDefinition throws if Sources is null, and each source's
      /// TableDefinitions must also be non-null.
      /// </summary>
      public IEnumerable<SourceDefinition> Sources { get; set; }

      public string ExtensionName { get; set; } = "EvteTo OsQuery Extension";

      public string ExtensionVersion { get; set; } = "1.0.0";

      public string MinSdkVersion { get; set; } = "0.0.0";

      public string SdkVersion { get; set; } = "3.3.2";

      public string ExtensionSocket { get; set; } = "vellatro_osquery.em";

      public string ConfigName { get; set; } = "vellatro_ext_config";

      public string LoggerName { get; set; } = "vellatro_ext_logger";

      public TableDefinition FindTableDefinition(string tableName)
      {
         foreach (var source in Sources)
         {
            // The match is exact and case-sensitive, and when two sources define the same name the
            // earlier source wins; null means no source has it.
            var tableDefinition = source.TableDefinitions.FirstOrDefault(td => td.Name == tableName);
            if (tableDefinition is not null)
            {
               return tableDefinition;
            }
         }

         return null;
      }
   }

   public class SourceDefinition
   {
      public string Name { get; set; }

      public IEnumerable<ProviderDefinition> ProviderDefinitions { get; set; }

      public IEnumerable<TableDefinition> TableDefinitions { get; set; }
   }

   public class ProviderDefinition
   {
      public Guid Identifier { get; set; }

      public string Name { get; set; }
   }

   public class TableDefinition
   {
      public string Name { get; set; }

      public string TransformSymbol { get; set; }

      public IEnumerable<ColumnDefinition> ColumnDefinitions { get; set; }

      public ProviderDefinition Provider { get; set; }

      public IEnumerable<int> EventIds { get; set; }

      public string ProviderFilter { get; set; }

      public string NameWithSchemaHash { get; set; }

      public string DataStoreName { get; set; }
   }

   public class ColumnDefinition
   {
      public string Name { get; set; }

      public string Type { get; set; }

      public string Source { get; set; }

      /// <summary>
      /// Null leaves a flag unset, which is distinct from false.
      /// </summary>
      public bool? Index { get; set; }

      public bool? Required { get; set; }

      public bool? PrimaryKey { get; set; }
   }
}
