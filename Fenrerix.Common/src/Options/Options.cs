namespace Fenrerix.Common.Options
{
   /// <summary>
   /// Intervals handed to the native library when each kind of event is registered.
   /// </summary>
   public class NativeEventSamplingFrequencies
   {
      public int AppChangeCounters { get; set; }
      public int AppCrashCounters { get; set; }
      public int AppHangCounters { get; set; }
      public int AppUnresponsiveCounters { get; set; }
      public int AssetInfoCounters { get; set; }
      public int NetworkRefreshCounters { get; set; }
      public int NetworkStatisticCounters { get; set; }
      public int ResourceConsumerForwardingCounters { get; set; }
      public int ResourceConsumerSnapshotCounters { get; set; }
      public int ServiceChangeCounters { get; set; }
      public int SystemUpdateCounters { get; set; }
      public int SystemCrashCounters { get; set; }
      public int DevicePerfCounters { get; set; }
   }

   /// <summary>
   /// Folder of the agent's own cached files and of the native library's caches.
   /// </summary>
   public class NativeCacheOptions
   {
      public string Path { get; set; }
   }

   public class IntelligenceOptions
   {
      public string DeploymentEndpoint { get; set; }
      public bool OverrideHubProvidedEndpoint { get; set; }
      public int SendFrequencyInSeconds { get; set; }
      public int FastSendFrequencyInSeconds { get; set; }
      public int RemoteConfigPollIntervalInSeconds { get; set; }
   }

   /// <summary>
   /// The hub's Unix socket and how the transport retries connecting to it.
   /// </summary>
   public class UdsCommunicationSettings
   {
      public string SocketPath { get; set; }
      public int MaxRetryNumber { get; set; }
      public int ConnectionRetryIntervalInMilliseconds { get; set; }
   }

   /// <summary>
   /// In mixed mode only process events come from the native library; osquery collects the rest.
   /// </summary>
   public class MixedModeOptions
   {
      public bool MixedModeEnabled { get; set; }
   }

   /// <summary>
   /// Folder that holds one SQLite file per data store name.
   /// </summary>
   public class DataStoreOptions
   {
      public string Path { get; set; }
   }

   /// <summary>
   /// Where the mixed-mode controller writes the osquery configuration.
   /// </summary>
   public class OsQueryOptions
   {
      public string ConfigPath { get; set; }
   }

   /// <summary>
   /// Queue limits of the forwarder: rows a batch, rows kept, rows dropped beyond the limit, and the age of expired rows.
   /// </summary>
   public class ForwarderOptions
   {
      public int BatchSize { get; set; }
      public int MaxQueueSize { get; set; }
      public int PurgeExtraSize { get; set; }
      public int ExpiryHours { get; set; }
   }

   /// <summary>
   /// Collection stays disabled while the flag file exists.
   /// </summary>
   public class FenrerixDisablementOptions
   {
      public string FlagFilePath { get; set; }
   }
}
