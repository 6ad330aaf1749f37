/*
 * Declares the managed side of the native library's callbacks: one add and remove pair for each of
 * fourteen event kinds, the blocking main loop, a marker interface that lets the native log
 * collector be registered as a data source, and the integer codes carried by process and user
 * records.
 */
namespace Fenrerix.MacOS.NativeWrappers
{
    /// <summary>
    /// Subscription to each kind of native event; the data sources add and remove their handlers here.
    /// </summary>
    public interface INativeEventHooks
    {
        /// <summary>
        /// Each remove call should get the same delegate instance its add got; the data sources
        /// keep theirs in a field for that reason.
        /// </summary>
        void AddProcessEventHandler(EventHandler<ProcessEvent> handler);
        void RemoveProcessEventHandler(EventHandler<ProcessEvent> handler);
        void AddUserEventHandler(EventHandler<UserEvent> handler);
        void RemoveUserEventHandler(EventHandler<UserEvent> handler);
        void AddAppChangeEventHandler(EventHandler<AppChangeEvent> handler);
        void RemoveAppChangeEventHandler(EventHandler<AppChangeEvent> handler);
        void AddAppCrashEventHandler(EventHandler<AppCrashEvent> handler);
        void RemoveAppCrashEventHandler(EventHandler<AppCrashEvent> handler);
        void AddSystemCrashEventHandler(EventHandler<SystemCrashEvent> handler);
        void RemoveSystemCrashEventHandler(EventHandler<SystemCrashEvent> handler);
        void AddAppHangEventHandler(EventHandler<AppHangEvent> handler);
        void RemoveAppHangEventHandler(EventHandler<AppHangEvent> handler);
        void AddAppUnresponsiveEventHandler(EventHandler<AppUnresponsiveEvent> handler);
        void RemoveAppUnresponsiveEventHandler(EventHandler<AppUnresponsiveEvent> handler);
        void AddAssetEventHandler(EventHandler<AssetEvent> handler);
        void RemoveAssetEventHandler(EventHandler<AssetEvent> handler);
        void AddSystemUpdateEventHandler(EventHandler<SystemUpdateEvent> handler);
        void RemoveSystemUpdateEventHandler(EventHandler<SystemUpdateEvent> handler);
        void AddServiceEventHandler(EventHandler<ServiceEvent> handler);
        void RemoveServiceEventHandler(EventHandler<ServiceEvent> handler);
        void AddResourceConsumerEventHandler(EventHandler<ResourceConsumerEvent> handler);
        void RemoveResourceConsumerEventHandler(EventHandler<ResourceConsumerEvent> handler);
        void AddNetworkAdapterEventHandler(EventHandler<NetworkAdapterEvent> handler);
        void RemoveNetworkAdapterEventHandler(EventHandler<NetworkAdapterEvent> handler);
        void AddNetworkEventHandler(EventHandler<NetworkEvent> handler);
        void RemoveNetworkEventHandler(EventHandler<NetworkEvent> handler);
        void AddDevicePerfEventHandler(EventHandler<DevicePerfEvent> handler);
        void RemoveDevicePerfEventHandler(EventHandler<DevicePerfEvent> handler);
    }

    /// <summary>
    /// The native main loop: InitMainLoop blocks the calling thread until ExitMainLoop is called.
    /// </summary>
    public interface INativeMainLoopApi : IDisposable
    {
        void InitMainLoop();
        void ExitMainLoop();
    }

    /// <summary>
    /// Takes the native library's own log lines into the managed log while it runs.
    /// </summary>
    public interface ILibMacOSNativeLogsCollector : Fenrerix.Common.DataSource.IDataSource
    {
    }

    /// <summary>
    /// Native process event codes (ProcessEventData.EventType).
    /// </summary>
    public enum ProcessEventsDefs
    {
        /// <summary>
        /// The explicit values tie each name to its native code; reordering or inserting members
        /// must not change these numbers.
        /// </summary>
        PE_PROCESS_STARTED = 0,
        PE_PROCESS_ENDED = 1,
        PE_PROCESS_ACTIVATED = 2,
        PE_PROCESS_DEACTIVATED = 3,
    }

    /// <summary>
    /// Native user session event codes (UserEventData.EventType).
    /// </summary>
    public enum UserEventsDefs
    {
        /// <summary>
        /// Codes run without gaps from 0 to 10; a new native code needs a member with that exact
        /// value, not the next free one.
        /// </summary>
        UE_LOGON = 0,
        UE_LOGOUT = 1,
        UE_LOGON_FAILED = 2,
        UE_LOCK = 3,
        UE_UNLOCK = 4,
        UE_SLEEP = 5,
        UE_WAKE = 6,
        UE_BOOT = 7,
        UE_SHUTDOWN = 8,
        UE_SCREEN_SAVER_ON = 9,
        UE_SCREEN_SAVER_OFF = 10,
    }
}
