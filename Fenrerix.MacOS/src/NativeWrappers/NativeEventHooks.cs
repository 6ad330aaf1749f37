/*
 * Connects a native macOS event library to managed subscribers. The constructor wraps each Handle*
 * method in a delegate held in a field. When the config provider reports the product enabled,
 * RegisterCallbacks looks up each native register export by name and passes it those delegates,
 * along with the cache path and sampling intervals. Native code then calls a hook with a struct by
 * reference, and the hook converts it with FromNative and raises the matching managed event, which
 * callers join through the Add/Remove methods. Provider status changes toggle registration, and a
 * semaphore plus _isRegisteredForEvents keeps register and unregister from overlapping or
 * repeating.
 */
using System.Runtime.InteropServices;
using Fenrerix.Common.Options;
using Fenrerix.Common.OsQuery;
using Fenrerix.MacOS.NativeWrappers.Utils;
using Microsoft.Extensions.Options;


namespace Fenrerix.MacOS.NativeWrappers;

/// <summary>
/// One set of native events serves four interfaces. User and device performance events reach
/// subscribers both through their Add/Remove methods and through the public events declared further
/// down.
/// </summary>
public class NativeEventHooks : INativeEventHooks, INativeUserEventSource, INativeDevicePerfEventSource, IDisposable
{
    /// <summary>
    /// Source of every native entry point. Each register and unregister call fetches its delegate
    /// from here by export name at the moment of the call, not once at construction.
    /// </summary>
    private readonly IMacOSNativeLib _macOSNativeLib;
    /// <summary>
    /// Interval values for the native register calls. They are cast or converted on each call, so
    /// this same object feeds every re-registration after a disable and enable.
    /// </summary>
    private readonly NativeEventSamplingFrequencies nativeEventSamplingFrequencies;
    /// <summary>
    /// Only Path is read. It goes as cacheDir to the six registrations whose signature takes one:
    /// app change, app crash, system crash, app hang, system update and service.
    /// </summary>
    private readonly NativeCacheOptions _nativeCacheOptions;
    /// <summary>
    /// MixedModeEnabled decides whether registration stops after process events. RegisterCallbacks
    /// and UnRegisterCallbacks both read it, so the set released matches the set registered as long
    /// as the value does not change in between.
    /// </summary>
    private readonly MixedModeOptions _mixedModeOptions;
    private readonly IFenrerixConfigProvider _fenrerixConfigProvider;
    /// <summary>
    /// Kept so Dispose can remove the very delegate that was added. A second lambda would be a
    /// different instance, and removing it would leave this subscription in place.
    /// </summary>
    private readonly EventHandler<bool> _fenrerixStatusChangedHandler;
    
#region Delegates
    /// <summary>
    /// Register delegates receive the managed hook as a function pointer. The marshaler turns the
    /// delegate into a native-callable address, and that address is valid only while the delegate
    /// object stays alive.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate void RegisterProcessEventsCallback(
      [MarshalAs(UnmanagedType.FunctionPtr)]
      ProcessEventsCallback callback);

    /// <summary>
    /// Callback signatures take the native struct by reference. The hook hands that reference
    /// straight to FromNative to build the managed event.
    /// </summary>
    private delegate void ProcessEventsCallback(ref ProcessEventData eventData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterProcessEventsCallback();


    /// <summary>
    /// LPStr marshals cacheDir as a null-terminated ANSI string for the duration of the call. U4
    /// passes the interval as an unsigned 32-bit value.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterAppChangeEventsCallback(
      [MarshalAs(UnmanagedType.FunctionPtr)]
      AppChangeEventsCallback callback,
      [MarshalAs(UnmanagedType.LPStr)] string cacheDir,
      [MarshalAs(UnmanagedType.U4)] uint interval);

    private delegate void AppChangeEventsCallback(ref AppChangeEventData eventData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterAppChangeEventsCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterAppCrashEventsCallback(
      [MarshalAs(UnmanagedType.FunctionPtr)]
      AppCrashEventsCallback callback,
      [MarshalAs(UnmanagedType.LPStr)] string cacheDir,
      [MarshalAs(UnmanagedType.U4)] uint interval);

    private delegate void AppCrashEventsCallback(ref AppCrashEventData eventData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterAppCrashEventsCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterSystemCrashEventsCallback(
      [MarshalAs(UnmanagedType.FunctionPtr)]
      SystemCrashEventsCallback callback,
      [MarshalAs(UnmanagedType.LPStr)] string cacheDir,
      [MarshalAs(UnmanagedType.U4)] uint interval);

    private delegate void SystemCrashEventsCallback(ref SystemCrashEventData eventData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterSystemCrashEventsCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterAppHangEventsCallback(
      [MarshalAs(UnmanagedType.FunctionPtr)]
      AppHangEventsCallback callback,
      [MarshalAs(UnmanagedType.LPStr)] string cacheDir,
      [MarshalAs(UnmanagedType.U4)] uint interval);

    private delegate void AppHangEventsCallback(ref AppHangEventData eventData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterAppHangEventsCallback();

    /// <summary>
    /// Takes no cache directory, unlike the app hang and crash registrations. Asset, resource
    /// consumer, user and device performance registrations also omit it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterAppUnresponsiveEventsCallback(
      [MarshalAs(UnmanagedType.FunctionPtr)]
      AppUnresponsiveEventsCallback callback,
      [MarshalAs(UnmanagedType.U4)] uint interval);

    private delegate void AppUnresponsiveEventsCallback(ref AppUnresponsiveEventData eventData);


    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterAppUnresponsiveEventsCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterAssetEventsCallback(
      [MarshalAs(UnmanagedType.FunctionPtr)]
      AssetEventsCallback callback,
      [MarshalAs(UnmanagedType.U4)] uint interval);

    private delegate void AssetEventsCallback(ref AssetEventData eventData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterAssetEventsCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterSystemUpdateEventsCallback(
      [MarshalAs(UnmanagedType.FunctionPtr)]
      SystemUpdateEventsCallback callback,
      [MarshalAs(UnmanagedType.LPStr)] string cacheDir,
      [MarshalAs(UnmanagedType.U4)] uint interval);

    private delegate void SystemUpdateEventsCallback(ref SystemUpdateEventData eventData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterSystemUpdateEventsCallback();


    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterServiceEventsCallback(
      [MarshalAs(UnmanagedType.FunctionPtr)]
      ServiceEventsCallback callback,
      [MarshalAs(UnmanagedType.LPStr)] string cacheDir,
      [MarshalAs(UnmanagedType.U4)] uint interval);

    private delegate void ServiceEventsCallback(ref ServiceEventData eventData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterServiceEventsCallback();

    /// <summary>
    /// Takes two intervals. The sampling interval comes from ResourceConsumerSnapshotCounters and
    /// the forwarding interval from ResourceConsumerForwardingCounters, in that order.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterResourceConsumerEventsCallback(
      [MarshalAs(UnmanagedType.FunctionPtr)]
      ResourceConsumerEventsCallback callback,
      [MarshalAs(UnmanagedType.U4)] uint samplingInterval,
      [MarshalAs(UnmanagedType.U4)] uint forwardingInterval);

    private delegate void ResourceConsumerEventsCallback(
      ref ResourceConsumerEventData eventData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterResourceConsumerEventsCallback();


    /// <summary>
    /// A single registration supplies both the adapter callback and the network callback plus four
    /// doubles. It is paired with one unregister export that takes no arguments.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterNetEventsCallback(
      [MarshalAs(UnmanagedType.FunctionPtr)]
      NetworkAdapterEventsCallback adapterCallback,
      [MarshalAs(UnmanagedType.FunctionPtr)]
      NetworkEventsCallback networkCallback,
      [MarshalAs(UnmanagedType.R8)] double refreshInterval,
      [MarshalAs(UnmanagedType.R8)] double statsInterval,
      [MarshalAs(UnmanagedType.R8)] double connectionDelay,
      [MarshalAs(UnmanagedType.R8)] double statsDelay);

    private delegate void NetworkAdapterEventsCallback(ref NetworkAdapterData eventData);

    private delegate void NetworkEventsCallback(ref NetEventL2Data eventData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterNetEventsCallback();

    /// <summary>
    /// Takes only the callback, with no interval or cache path, like the process registration.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterUserEventsCallback(
      [MarshalAs(UnmanagedType.FunctionPtr)]
      UserEventsCallback callback);

    private delegate void UserEventsCallback(ref UserEventData eventData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterUserEventsCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterDevicePerfEventsCallback(
      [MarshalAs(UnmanagedType.FunctionPtr)]
      DevicePerfEventsCallback callback,
      [MarshalAs(UnmanagedType.U4)] uint interval);

    private delegate void DevicePerfEventsCallback(ref DevicePerfEventData eventData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnregisterDevicePerfEventsCallback();

    #endregion

    /// <summary>
    /// If Fenrerix is disabled at construction, nothing is registered until FenrerixStatusChanged reports
    /// true.
    /// </summary>
    public NativeEventHooks(IOptions<NativeEventSamplingFrequencies> samplingFrequencies, IOptions<NativeCacheOptions> cacheOptions, IOptions<MixedModeOptions> mixedModeOptions, IMacOSNativeLib macOSNativeLib, IFenrerixConfigProvider fenrerixConfigProvider)
    {
        // IOptions<T>.Value is read once here. The stored objects are the ones consulted on every
        // later registration.
        nativeEventSamplingFrequencies = samplingFrequencies.Value;
        _macOSNativeLib = macOSNativeLib;
        _nativeCacheOptions = cacheOptions.Value;
        _mixedModeOptions = mixedModeOptions.Value;

        // All hooks are created before the status subscription and the RegisterCallbacks call
        // below, so the native side is never handed a function pointer for an unassigned field.
        this._processEventsHook = new ProcessEventsCallback(HandleProcessEvent);
        this._appChangeEventsHook = new AppChangeEventsCallback(HandleAppChangeEvent);
        this._appCrashEventsHook = new AppCrashEventsCallback(HandleAppCrashEvent);
        this._systemCrashEventsHook = new SystemCrashEventsCallback(HandleSystemCrashEvent);
        this._appHangEventsHook = new AppHangEventsCallback(HandleAppHangEvent);
        this._assetEventsHook = new AssetEventsCallback(HandleAssetEvent);
        this._systemUpdateEventsHook = new SystemUpdateEventsCallback(HandleSystemUpdateEvent);
        this._serviceEventsHook = new ServiceEventsCallback(HandleServiceEvent);
        this._resourceConsumerEventsHook = new ResourceConsumerEventsCallback(HandleResourceConsumerEvent);
        this._networkAdapterEventsHook = new NetworkAdapterEventsCallback(HandleNetworkAdapterEvent);
        this._networkEventsHook = new NetworkEventsCallback(HandleNetworkEvent);
        this._appUnresponsiveEventsHook = new AppUnresponsiveEventsCallback(HandleAppUnresponsiveEvent);
        this._userEventsHook = new UserEventsCallback(HandleUserEvent);
        this._devicePerfEventsHook = new DevicePerfEventsCallback(HandleDevicePerfEvent);

        // Through this lambda the provider's event holds a reference to this instance, so the
        // instance stays reachable as long as the provider does, until Dispose removes it.
        _fenrerixConfigProvider = fenrerixConfigProvider;
        _fenrerixStatusChangedHandler = (_, enabled) => HandleFenrerixStatusChange(enabled);
        fenrerixConfigProvider.FenrerixStatusChanged += _fenrerixStatusChangedHandler;

        // Register callbacks if fenrerix is enabled
        if (fenrerixConfigProvider.FenrerixEnabled)
        {
            // If the provider raises an enable between the subscription above and this check, both
            // paths reach RegisterCallbacks. The flag makes whichever runs second return early, so
            // nothing is registered twice.
            RegisterCallbacks();
        }
    }

  
  /// <summary>
  /// Runs only if Dispose was never called, because Dispose suppresses finalization. It takes the
  /// same unregister path as Dispose.
  /// </summary>
  ~NativeEventHooks()
{
    Dispose(false);
}
  
 #region Callbacks

  /// <summary>
  /// Each hook lives in a readonly field for the whole life of the instance. A delegate handed to
  /// native code as a function pointer must stay reachable while native code may call it, and these
  /// fields are what keep it reachable.
  /// </summary>
  private readonly ProcessEventsCallback _processEventsHook;
  private readonly AppChangeEventsCallback _appChangeEventsHook;
  private readonly AppCrashEventsCallback _appCrashEventsHook;
  private readonly SystemCrashEventsCallback _systemCrashEventsHook;
  private readonly AppHangEventsCallback _appHangEventsHook;
  private readonly AssetEventsCallback _assetEventsHook;
  private readonly SystemUpdateEventsCallback _systemUpdateEventsHook;
  private readonly ServiceEventsCallback _serviceEventsHook;
  private readonly ResourceConsumerEventsCallback _resourceConsumerEventsHook;
  /// <summary>
  /// Both network hooks are handed over together in the single registerNetEventsCallback call.
  /// </summary>
  private readonly NetworkAdapterEventsCallback _networkAdapterEventsHook;
  private readonly NetworkEventsCallback _networkEventsHook;
  private readonly AppUnresponsiveEventsCallback _appUnresponsiveEventsHook;
  private readonly UserEventsCallback _userEventsHook;
  private readonly DevicePerfEventsCallback _devicePerfEventsHook;
 #endregion
 
#region Registration of event handlers from user/client
  /// <summary>
  /// Private events that callers reach only through the Add/Remove methods below. A null event
  /// means no subscribers, and the matching hook then drops the native event without converting it.
  /// </summary>
  private event EventHandler<ProcessEvent>? ProcessEventHandler;
  private event EventHandler<AppChangeEvent>? AppChangeEventHandler;
  private event EventHandler<AppCrashEvent>? AppCrashEventHandler;
  private event EventHandler<SystemCrashEvent>? SystemCrashEventHandler;
  private event EventHandler<AppHangEvent>? AppHangEventHandler;
  private event EventHandler<AssetEvent>? AssetEventHandler;
  private event EventHandler<SystemUpdateEvent>? SystemUpdateEventHandler;
  private event EventHandler<ServiceEvent>? ServiceEventHandler;
  private event EventHandler<ResourceConsumerEvent>? ResourceConsumerEventHandler;
  private event EventHandler<NetworkAdapterEvent>? NetworkAdapterEventHandler;
  private event EventHandler<NetworkEvent>? NetworkEventHandler;
  private event EventHandler<AppUnresponsiveEvent>? AppUnresponsiveEventHandler;

  /// <summary>
  /// The user and device performance subscribers, as the event sources declare them.
  /// </summary>
  public event EventHandler<UserEvent>? UserEventReceived;
  public event EventHandler<DevicePerfEvent>? DevicePerfEventReceived;
  
  /// <summary>
  /// Initial and maximum count of 1 make this a mutual-exclusion lock. It is not reentrant, so
  /// calling RegisterCallbacks or UnRegisterCallbacks on a thread that already holds it would block
  /// forever.
  /// </summary>
  private readonly SemaphoreSlim _eventRegistrationLock = new(1, 1);
  /// <summary>
  /// True from the end of a complete RegisterCallbacks until the end of UnRegisterCallbacks. It is
  /// read and written only while the semaphore is held.
  /// </summary>
  private bool _isRegisteredForEvents;

  /// <summary>
  /// A second Dispose is harmless. UnRegisterCallbacks sees _isRegisteredForEvents already false
  /// and returns without calling native code.
  /// </summary>
  public void Dispose()
  {
      Dispose(true);
      // Native registrations are released at this point, so running the finalizer would only
      // repeat work that has become a no-op.
      GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Subscribing only adds to the managed event and never registers anything natively. Handlers
  /// added while native registration is off receive nothing until the product is enabled.
  /// </summary>
  public void AddProcessEventHandler(EventHandler<ProcessEvent> handler)
  {
    this.ProcessEventHandler += handler;
  }
  public void RemoveProcessEventHandler(EventHandler<ProcessEvent> handler)
  {
    this.ProcessEventHandler -= handler;
  }

  public void AddAppChangeEventHandler(EventHandler<AppChangeEvent> handler)
  {
    this.AppChangeEventHandler += handler;
  }
  public void RemoveAppChangeEventHandler(EventHandler<AppChangeEvent> handler)
  {
    this.AppChangeEventHandler -= handler;
  }

  public void AddNetworkAdapterEventHandler(EventHandler<NetworkAdapterEvent> handler)
  {
    this.NetworkAdapterEventHandler += handler;
  }
  public void RemoveNetworkAdapterEventHandler(EventHandler<NetworkAdapterEvent> handler)
  {
    this.NetworkAdapterEventHandler -= handler;
  }

  public void AddNetworkEventHandler(EventHandler<NetworkEvent> handler)
  {
    this.NetworkEventHandler += handler;
  }
  public void RemoveNetworkEventHandler(EventHandler<NetworkEvent> handler)
  {
    this.NetworkEventHandler -= handler;
  }

  public void AddAppCrashEventHandler(EventHandler<AppCrashEvent> handler)
  {
    this.AppCrashEventHandler += handler;
  }
  public void RemoveAppCrashEventHandler(EventHandler<AppCrashEvent> handler)
  {
    this.AppCrashEventHandler -= handler;
  }

  public void AddSystemCrashEventHandler(EventHandler<SystemCrashEvent> handler)
  {
    this.SystemCrashEventHandler += handler;
  }
  public void RemoveSystemCrashEventHandler(EventHandler<SystemCrashEvent> handler)
  {
    this.SystemCrashEventHandler -= handler;
  }

  public void AddAppHangEventHandler(EventHandler<AppHangEvent> handler)
  {
    this.AppHangEventHandler += handler;
  }
  public void RemoveAppHangEventHandler(EventHandler<AppHangEvent> handler)
  {
    this.AppHangEventHandler -= handler;
  }

  public void AddAssetEventHandler(EventHandler<AssetEvent> handler)
  {
    this.AssetEventHandler += handler;
  }
  public void RemoveAssetEventHandler(EventHandler<AssetEvent> handler)
  {
    this.AssetEventHandler -= handler;
  }

  public void AddSystemUpdateEventHandler(EventHandler<SystemUpdateEvent> handler)
  {
    this.SystemUpdateEventHandler += handler;
  }
  public void RemoveSystemUpdateEventHandler(EventHandler<SystemUpdateEvent> handler)
  {
    this.SystemUpdateEventHandler -= handler;
  }

  public void AddServiceEventHandler(EventHandler<ServiceEvent> handler)
  {
    this.ServiceEventHandler += handler;
  }
  public void RemoveServiceEventHandler(EventHandler<ServiceEvent> handler)
  {
    this.ServiceEventHandler -= handler;
  }

  public void AddResourceConsumerEventHandler(EventHandler<ResourceConsumerEvent> handler)
  {
    this.ResourceConsumerEventHandler += handler;
  }
  public void RemoveResourceConsumerEventHandler(EventHandler<ResourceConsumerEvent> handler)
  {
    this.ResourceConsumerEventHandler -= handler;
  }

  /// <summary>
  /// Adds to the public UserEventReceived. Handlers added here and handlers attached to the event
  /// directly therefore share one invocation list.
  /// </summary>
  public void AddUserEventHandler(EventHandler<UserEvent> handler)
  {
    this.UserEventReceived += handler;
  }
  public void RemoveUserEventHandler(EventHandler<UserEvent> handler)
  {
    this.UserEventReceived -= handler;
  }

  public void AddDevicePerfEventHandler(EventHandler<DevicePerfEvent> handler)
  {
    this.DevicePerfEventReceived += handler;
  }
  public void RemoveDevicePerfEventHandler(EventHandler<DevicePerfEvent> handler)
  {
    this.DevicePerfEventReceived -= handler;
  }

  public void AddAppUnresponsiveEventHandler(EventHandler<AppUnresponsiveEvent> handler)
  {
    this.AppUnresponsiveEventHandler += handler;
  }
  public void RemoveAppUnresponsiveEventHandler(EventHandler<AppUnresponsiveEvent> handler)
  {
    this.AppUnresponsiveEventHandler -= handler;
  }

  #endregion
  
  /// <summary>
  /// Unregisters regardless of disposing. The native registrations must be released on both the
  /// Dispose path and the finalizer path. The status subscription goes first, so a later enable
  /// cannot register this instance again.
  /// </summary>
  protected virtual void Dispose(bool disposing)
  {
      _fenrerixConfigProvider.FenrerixStatusChanged -= _fenrerixStatusChangedHandler;
      // Runs under the registration semaphore. If a status-change registration is in progress on
      // another thread, this call waits for it to finish and then releases what it registered.
      this.UnRegisterCallbacks();
  }

  #region Callbacks
  
  private void RegisterAppChangeEvents()
  {
    RegisterAppChangeEventsCallback appChangeNamed = this._macOSNativeLib.GetDelegateNamed<RegisterAppChangeEventsCallback>("registerAppChangeEventsCallback");
      // AppChangeCounters is cast to uint for the U4 interval. The same shape of hook, cache path
      // and interval recurs for app crash, app hang, system update, service and system crash.
      appChangeNamed.Invoke(this._appChangeEventsHook, this._nativeCacheOptions.Path, (uint) this.nativeEventSamplingFrequencies.AppChangeCounters);
  }

  private void UnregisterAppChangeEvents()
  {
    UnregisterAppChangeEventsCallback named = this._macOSNativeLib.GetDelegateNamed<UnregisterAppChangeEventsCallback>("unregisterAppChangeEventsCallback");
    named.Invoke();
  }

  private void RegisterAssetEvents()
  {
    RegisterAssetEventsCallback namedDelegate = this._macOSNativeLib.GetDelegateNamed<RegisterAssetEventsCallback>("registerAssetEventsCallback");
    // Asset registration carries no cache path, only the hook and AssetInfoCounters.
    namedDelegate.Invoke(this._assetEventsHook, (uint) this.nativeEventSamplingFrequencies.AssetInfoCounters);
  }

  private void UnregisterAssetEvents()
  {
    UnregisterAssetEventsCallback named = this._macOSNativeLib.GetDelegateNamed<UnregisterAssetEventsCallback>("unregisterAssetEventsCallback");
    named.Invoke();
  }

  private void RegisterResourceConsumerEvents()
  {
    RegisterResourceConsumerEventsCallback consumerEventsNamed = this._macOSNativeLib.GetDelegateNamed<RegisterResourceConsumerEventsCallback>("registerResourceConsumerEventsCallback");
      // The snapshot count fills samplingInterval and the forwarding count fills
      // forwardingInterval. Both parameters are uint, so swapping them would still compile.
      consumerEventsNamed.Invoke(this._resourceConsumerEventsHook, (uint) this.nativeEventSamplingFrequencies.ResourceConsumerSnapshotCounters, (uint) this.nativeEventSamplingFrequencies.ResourceConsumerForwardingCounters);
  }

  private void UnregisterResourceConsumerEvents()
  {
    UnregisterResourceConsumerEventsCallback consumerEventsNamed = this._macOSNativeLib.GetDelegateNamed<UnregisterResourceConsumerEventsCallback>("unregisterResourceConsumerEventsCallback");
    consumerEventsNamed.Invoke();
  }

  private void RegisterNetworkEvents()
  {
    
    RegisterNetEventsCallback namedDelegate = this._macOSNativeLib.GetDelegateNamed<RegisterNetEventsCallback>("registerNetEventsCallback");

    // Fixed values, not taken from the sampling options. They fill connectionDelay and statsDelay,
    // the last two parameters of the network registration.
    const double connectionDelay = 5;
    const double statsDelay = 1;

    namedDelegate.Invoke(this._networkAdapterEventsHook, this._networkEventsHook, Convert.ToDouble(this.nativeEventSamplingFrequencies.NetworkRefreshCounters), Convert.ToDouble(this.nativeEventSamplingFrequencies.NetworkStatisticCounters), connectionDelay, statsDelay);
  }

  private void UnregisterNetworkEvents()
  {
    UnregisterNetEventsCallback namedDelegate = this._macOSNativeLib.GetDelegateNamed<UnregisterNetEventsCallback>("unregisterNetEventsCallback");
    namedDelegate.Invoke();
  }

  private void RegisterAppUnresponsiveEvents()
  {
    
    RegisterAppUnresponsiveEventsCallback named = this._macOSNativeLib.GetDelegateNamed<RegisterAppUnresponsiveEventsCallback>("registerAppUnresponsiveEventsCallback");
      // Like the asset registration, this passes only the hook and a single interval.
      named.Invoke(this._appUnresponsiveEventsHook, (uint) this.nativeEventSamplingFrequencies.AppUnresponsiveCounters);
  }

  private void UnregisterAppUnresponsiveEvents()
  {
    
    UnregisterAppUnresponsiveEventsCallback named = this._macOSNativeLib.GetDelegateNamed<UnregisterAppUnresponsiveEventsCallback>("unregisterAppUnresponsiveEventsCallback");
    named.Invoke();
  }

  private void RegisterAppCrashEvents()
  {
    
    RegisterAppCrashEventsCallback named = this._macOSNativeLib.GetDelegateNamed<RegisterAppCrashEventsCallback>("registerAppCrashEventsCallback");
    named.Invoke(this._appCrashEventsHook, this._nativeCacheOptions.Path, (uint) this.nativeEventSamplingFrequencies.AppCrashCounters);
  }

  private void UnregisterAppCrashEvents()
  {
    
    UnregisterAppCrashEventsCallback named = this._macOSNativeLib.GetDelegateNamed<UnregisterAppCrashEventsCallback>("unregisterAppCrashEventsCallback");
    named.Invoke();
  }

  private void RegisterAppHangEvents()
  {
    RegisterAppHangEventsCallback named = this._macOSNativeLib.GetDelegateNamed<RegisterAppHangEventsCallback>("registerAppHangEventsCallback");
      named.Invoke(this._appHangEventsHook, this._nativeCacheOptions.Path, (uint) this.nativeEventSamplingFrequencies.AppHangCounters);
  }

  private void UnregisterAppHangEvents()
  {
    
    UnregisterAppHangEventsCallback named = this._macOSNativeLib.GetDelegateNamed<UnregisterAppHangEventsCallback>("unregisterAppHangEventsCallback");
    named.Invoke();
  }

  private void RegisterSystemUpdateEvents()
  {
    RegisterSystemUpdateEventsCallback named = this._macOSNativeLib.GetDelegateNamed<RegisterSystemUpdateEventsCallback>("registerSystemUpdateEventsCallback");
      named.Invoke(this._systemUpdateEventsHook, this._nativeCacheOptions.Path, (uint) this.nativeEventSamplingFrequencies.SystemUpdateCounters);
  }

  private void UnregisterSystemUpdateEvents()
  {
    UnregisterSystemUpdateEventsCallback named = this._macOSNativeLib.GetDelegateNamed<UnregisterSystemUpdateEventsCallback>("unregisterSystemUpdateEventsCallback");
    named.Invoke();
  }

  private void RegisterServiceEvents()
  {
    RegisterServiceEventsCallback named = this._macOSNativeLib.GetDelegateNamed<RegisterServiceEventsCallback>("registerServiceEventsCallback");
      named.Invoke(this._serviceEventsHook, this._nativeCacheOptions.Path, (uint) this.nativeEventSamplingFrequencies.ServiceChangeCounters);
  }

  private void UnregisterServiceEvents()
  {
    UnregisterServiceEventsCallback named = this._macOSNativeLib.GetDelegateNamed<UnregisterServiceEventsCallback>("unregisterServiceEventsCallback");
    named.Invoke();
  }

  private void RegisterSystemCrashEvents()
  {
    RegisterSystemCrashEventsCallback named = this._macOSNativeLib.GetDelegateNamed<RegisterSystemCrashEventsCallback>("registerSystemCrashEventsCallback");
      named.Invoke(this._systemCrashEventsHook, this._nativeCacheOptions.Path, (uint) this.nativeEventSamplingFrequencies.SystemCrashCounters);
  }

  private void UnregisterSystemCrashEvents()
  {
    UnregisterSystemCrashEventsCallback named = this._macOSNativeLib.GetDelegateNamed<UnregisterSystemCrashEventsCallback>("unregisterSystemCrashEventsCallback");
    named.Invoke();
  }

  private void RegisterUserEvents()
  {
    RegisterUserEventsCallback named = this._macOSNativeLib.GetDelegateNamed<RegisterUserEventsCallback>("registerUserEventsCallback");
    // User registration passes only the hook, with no interval and no cache path.
    named.Invoke(this._userEventsHook);
  }

  private void UnregisterUserEvents()
  {
    UnregisterUserEventsCallback named = this._macOSNativeLib.GetDelegateNamed<UnregisterUserEventsCallback>("unregisterUserEventsCallback");
    named.Invoke();
  }

  private void RegisterDevicePerfEvents()
  {
    RegisterDevicePerfEventsCallback named = this._macOSNativeLib.GetDelegateNamed<RegisterDevicePerfEventsCallback>("registerDevicePerfEventsCallback");
    named.Invoke(this._devicePerfEventsHook, (uint) this.nativeEventSamplingFrequencies.DevicePerfCounters);
  }

  private void UnregisterDevicePerfEvents()
  {
    UnregisterDevicePerfEventsCallback named = this._macOSNativeLib.GetDelegateNamed<UnregisterDevicePerfEventsCallback>("unregisterDevicePerfEventsCallback");
    named.Invoke();
  }
  
  #endregion
  
    private void RegisterCallbacks()
    {
        _eventRegistrationLock.Wait(); // Ensures only one thread can register at a time
        
        // Reached by a repeated enable or by an enable racing the constructor's own registration.
        // The semaphore must be released on this early return, or every later register and
        // unregister would block.
        if (_isRegisteredForEvents)
        {
            _eventRegistrationLock.Release();
            return;
        }
        
        // Process events are registered in every mode. In mixed mode they are the only native
        // events delivered.
        RegisterProcessEventsCallback processEventsNamed = this._macOSNativeLib.GetDelegateNamed<RegisterProcessEventsCallback>("registerProcessEventsCallback");
        processEventsNamed.Invoke(this._processEventsHook);
        
        // Mixed mode skips every other native registration. Their managed events then never fire,
        // even when they have subscribers.
        if (!_mixedModeOptions.MixedModeEnabled)
        {
          this.RegisterResourceConsumerEvents();
          this.RegisterAppChangeEvents();
          this.RegisterAppHangEvents();
          this.RegisterAppCrashEvents();
          this.RegisterAppUnresponsiveEvents();
          this.RegisterAssetEvents();
          this.RegisterNetworkEvents();
          this.RegisterSystemUpdateEvents();
          this.RegisterServiceEvents();
          this.RegisterSystemCrashEvents();
          this.RegisterUserEvents();
          this.RegisterDevicePerfEvents();
        }
        // Set only after every register call above returns, while the semaphore is still held.
        // UnRegisterCallbacks on another thread therefore cannot act on a half-finished
        // registration.
        _isRegisteredForEvents = true;
        _eventRegistrationLock.Release();
    }

    private void UnRegisterCallbacks()
    {
        _eventRegistrationLock.Wait(); // Ensures only one thread can unregister at a time
        
        // Nothing to release when registration never happened, was already undone, or the product
        // was disabled before any enable. The semaphore must be released before returning, as in
        // RegisterCallbacks.
        if (!_isRegisteredForEvents)
        {
            _eventRegistrationLock.Release();
            return;
        }
        
        // Process events are released first, just as they were registered first.
        UnregisterProcessEventsCallback processEventsNamed = this._macOSNativeLib.GetDelegateNamed<UnregisterProcessEventsCallback>("unregisterProcessEventsCallback");
        processEventsNamed.Invoke();
  
        // Uses the same MixedModeEnabled check as registration, so in mixed mode only the process
        // unregister export is called.
        if (!_mixedModeOptions.MixedModeEnabled)
        {
          this.UnregisterResourceConsumerEvents();
          this.UnregisterAppChangeEvents();
          this.UnregisterAppCrashEvents();
          this.UnregisterAppHangEvents();
          this.UnregisterAppUnresponsiveEvents();
          this.UnregisterAssetEvents();
          this.UnregisterNetworkEvents();
          this.UnregisterSystemUpdateEvents();
          this.UnregisterServiceEvents();
          this.UnregisterSystemCrashEvents();
          this.UnregisterUserEvents();
          this.UnregisterDevicePerfEvents();
        }
        
        // Cleared only after every unregister call returns, so a following enable registers
        // everything again from scratch.
        _isRegisteredForEvents = false;
        _eventRegistrationLock.Release();
    }
    
    /// <summary>
    /// Runs on whichever thread raises FenrerixStatusChanged. Reporting the same status twice has no
    /// effect because of _isRegisteredForEvents.
    /// </summary>
    private void HandleFenrerixStatusChange(bool enabled)
    {
        // Disabling leaves managed subscribers attached, so enabling again delivers to them
        // without any re-subscription.
        if (enabled)
        {
            RegisterCallbacks();
        }
        else
        {
            UnRegisterCallbacks();
        }
    }
    
    #region EventInstrumentation

    /// <summary>
    /// Called from native code with a reference to the native struct. The event field is copied
    /// into a local before the null check, so a handler removed on another thread between check and
    /// call cannot cause a null dereference. Every hook below uses the same pattern.
    /// </summary>
    private void HandleProcessEvent(ref ProcessEventData eventData)
  {
    var handler = this.ProcessEventHandler;
    if (handler == null)
      return;
    // Subscribers run synchronously on the native caller's thread, so the native call does not
    // return until every handler has finished.
    handler(this, ProcessEvent.FromNative(eventData));
  }

  private void HandleAppChangeEvent(ref AppChangeEventData eventData)
  {
    var handler = this.AppChangeEventHandler;
    if (handler == null)
      return;
    handler(this, AppChangeEvent.FromNative(eventData));
  }

  private void HandleAppCrashEvent(ref AppCrashEventData eventData)
  {
    var handler = this.AppCrashEventHandler;
    if (handler == null)
      return;
    handler(this, AppCrashEvent.FromNative(eventData));
  }

  private void HandleSystemCrashEvent(ref SystemCrashEventData eventData)
  {
    var handler = this.SystemCrashEventHandler;
    if (handler == null)
      return;
    handler(this, SystemCrashEvent.FromNative(eventData));
  }

  private void HandleAppHangEvent(ref AppHangEventData eventData)
  {
    var handler = this.AppHangEventHandler;
    if (handler == null)
      return;
    handler(this, AppHangEvent.FromNative(eventData));
  }

  private void HandleAssetEvent(ref AssetEventData eventData)
  {
    var handler = this.AssetEventHandler;
    if (handler == null)
      return;
    handler(this, AssetEvent.FromNative(eventData));
  }

  private void HandleSystemUpdateEvent(ref SystemUpdateEventData eventData)
  {
    var handler = this.SystemUpdateEventHandler;
    if (handler == null)
      return;
    handler(this, SystemUpdateEvent.FromNative(eventData));
  }

  private void HandleServiceEvent(ref ServiceEventData eventData)
  {
    var handler = this.ServiceEventHandler;
    if (handler == null)
      return;
    handler(this, ServiceEvent.FromNative(eventData));
  }

  private void HandleResourceConsumerEvent(ref ResourceConsumerEventData eventData)
  {
    var handler = this.ResourceConsumerEventHandler;
    if (handler == null)
      return;
    handler(this, ResourceConsumerEvent.FromNative(eventData));
  }

  /// <summary>
  /// Fed by the adapter callback of the shared network registration. Events from the other callback
  /// of that same registration go to HandleNetworkEvent.
  /// </summary>
  private void HandleNetworkAdapterEvent(ref NetworkAdapterData eventData)
  {
    var handler = this.NetworkAdapterEventHandler;
    if (handler == null)
      return;
    handler(this, NetworkAdapterEvent.FromNative(eventData));
  }

  private void HandleNetworkEvent(ref NetEventL2Data eventData)
  {
    var handler = this.NetworkEventHandler;
    if (handler == null)
      return;
    handler(this, NetworkEvent.FromNative(eventData));
  }

  /// <summary>
  /// Raises the public event rather than a private one, so handlers attached directly to
  /// UserEventReceived are invoked too.
  /// </summary>
  private void HandleUserEvent(ref UserEventData eventData)
  {
    var handler = this.UserEventReceived;
    if (handler == null)
      return;
    handler(this, UserEvent.FromNative(eventData));
  }

  private void HandleDevicePerfEvent(ref DevicePerfEventData eventData)
  {
    var handler = this.DevicePerfEventReceived;
    if (handler == null)
      return;
    handler(this, DevicePerfEvent.FromNative(eventData));
  }

  /// <summary>
  /// Registered with its own interval, AppUnresponsiveCounters, and with no cache path, unlike the
  /// app hang hook.
  /// </summary>
  private void HandleAppUnresponsiveEvent(ref AppUnresponsiveEventData eventData)
  {
    var handler = this.AppUnresponsiveEventHandler;
    if (handler == null)
      return;
    handler(this, AppUnresponsiveEvent.FromNative(eventData));
  }

  #endregion
}
