/*
 * Listens to native user and process events on macOS versions below 14, filters the user events
 * through a small state machine, and passes the accepted ones to an event router. Process events
 * drive that state. A ScreenSaverEngine start or end creates screen saver on or off user events,
 * and loginwindow activation or deactivation opens or closes the window in which lock and unlock
 * events count. Both handlers skip every event unless the config provider reports the product
 * enabled. StartAsync adds the handlers and StopAsync removes them under the same version test,
 * then exits and disposes the native main loop.
 */
using System.Diagnostics.CodeAnalysis;
using Fenrerix.MacOS.NativeWrappers;
using Fenrerix.Common.DataSource;
using Fenrerix.Common.Store;
using Fenrerix.Common.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Fenrerix.Common.Targets;
using Fenrerix.Common.OsQuery;
using Fenrerix.Common.Options;
using Fenrerix.MacOS.Utils;

namespace Fenrerix.MacOS.DataSource
{
    [ExcludeFromCodeCoverage]
    public class UserEventsDataSource : BaseDataSource
    {
        private readonly INativeMainLoopApi _nativeMainLoopApi;
        private readonly INativeEventHooks _nativeEventHooks;
        private readonly EventHandler<UserEvent> _userEventHandler;
        private readonly EventHandler<ProcessEvent> _processEventHandler;
        private readonly IEventRouter _eventRouter;
        private readonly IDeviceEventsTimeLog _deviceEventsTimeLog;
        private readonly NativeCacheOptions _cacheOptions;

        private readonly Version _macVersion;
        /// <summary>
        /// These flags are volatile because the native hook callbacks set and read them outside any
        /// lock.
        /// </summary>
        private volatile bool screenSaverIsOn = false;
        private volatile bool loginWindowIsOn = false;
        /// <summary>
        /// Holds the screen saver's pid, or 0 when none is running, so that only that process
        /// ending clears screenSaverIsOn.
        /// </summary>
        private int screenSaverPid = 0;
        /// <summary>
        /// Together with unlockedProcessed, this lets at most one lock and one unlock through per
        /// login-window session. Logon, logout and loginwindow deactivation clear both.
        /// </summary>
        private volatile bool lockedProcessed = false;
        private volatile bool unlockedProcessed = false;
        /// <summary>
        /// Holds the pid of the last activated loginwindow, whose deactivation ends the session.
        /// </summary>
        private int logonPid = 0;

        public UserEventsDataSource(
            IDataStore dataStore,
            IFenrerixConfigProvider fenrerixConfigProvider,
            INativeMainLoopApi nativeMainLoopApi,
            INativeEventHooks nativeEventHooks,
            IDeviceEventsTimeLog deviceEventsTimeLog,
            IEventRouter eventRouter,
            IOptions<NativeCacheOptions> cacheOptions,
            IVersionUtils versionUtils,
            ILogger<IDataSource> logger
        )
            : base(dataStore, fenrerixConfigProvider, logger)
        {
            // Set the dependencies
            _nativeMainLoopApi = nativeMainLoopApi;
            _nativeEventHooks = nativeEventHooks;
            _deviceEventsTimeLog = deviceEventsTimeLog;
            _eventRouter = eventRouter;
            _cacheOptions = cacheOptions.Value;

            // Get the macOS version. Used to enable/disable this provider
            if (!Version.TryParse(versionUtils.GetOSVersion(), out _macVersion))
            {
                Logger.LogError("Could not detect macOS version. Will try enabling User & Process Events");
                // With 0.0 the Major < 14 test passes, so the handlers are still added when
                // parsing fails.
                _macVersion = new Version(0, 0);
            }

            // The handlers are stored in fields so StopAsync can remove the same delegate
            // instances. The enabled check runs on every event, so turning the product off stops
            // forwarding without unsubscribing.
            _userEventHandler = async (object? sender, UserEvent userEvent) =>
            {
                if (FenrerixConfigProvider.FenrerixEnabled)
                {
                    await UserEventReceivedAsync(userEvent);
                }
            };

            _processEventHandler = async (object? sender, ProcessEvent processEvent) =>
            {
                if (FenrerixConfigProvider.FenrerixEnabled)
                {
                    await ProcessEventReceivedAsync(processEvent);
                }
            };
        }

        public override string SourceName
        {
            get { return "inProcSymbol"; }
        }

        public override string Name
        {
            get { return "vellatro_macos_user_events"; }
        }

        /// <summary>
        /// Does nothing here, because the enabled setting is read again on each event.
        /// </summary>
        public override Task ReloadAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            // Disable it for macOS 14 (Sonoma) or later
            if (_macVersion.Major < 14)
            {
                Logger.LogInformation("macOS {MajorVersion}.{MinorVersion} detected. {Message}", _macVersion.Major.ToString(), _macVersion.Minor.ToString(), "Enabling User & Process events.");

                // Add the event handlers
                _nativeEventHooks.AddUserEventHandler(_userEventHandler);
                _nativeEventHooks.AddProcessEventHandler(_processEventHandler);
            }
            else
            {
                Logger.LogInformation("macOS {MajorVersion}.{MinorVersion} detected. {Message}", _macVersion.Major.ToString(), _macVersion.Minor.ToString(), "User & Process events not supported. Will not be enabled.");
            }
            return Task.CompletedTask;
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            // Only remove handlers if they were added
            if (_macVersion.Major < 14)
            {
                // The handlers are removed only under StartAsync's version test, so the method
                // never removes handlers it did not add.
                _nativeEventHooks.RemoveUserEventHandler(_userEventHandler);
                _nativeEventHooks.RemoveProcessEventHandler(_processEventHandler);
            }

            // The main loop is exited and disposed whatever the version, and in that order.
            _nativeMainLoopApi.ExitMainLoop();
            _nativeMainLoopApi.Dispose();

            return Task.CompletedTask;
        }
        
        private Task UserEventReceivedAsync(UserEvent e)
        {
            // The filter also changes the session state, so it must run exactly once for each
            // event.
            if (!ShouldProcessEvent(e))
            {
                Logger.LogInformation("Ignored New user event: {e}", e);
                return Task.CompletedTask;
            }

            Logger.LogInformation("New user event: {e}", e);
            try
            {
                // The route key comes from the event's log name with the action "added". A false
                // return is logged, and exceptions are caught so a failure in routing does not
                // escape the handler.
                if (!_eventRouter.TryRouteToForwarder(e.GetLogName(), "added", e))
                {
                    Logger.LogError("Error routing User Event");
                }
            }
            catch (Exception exception)
            {
                Logger.LogError("Error processing User Event");
                Logger.LogDebug(exception, "Error Message: ");
            }

            return Task.CompletedTask;
        }

        private bool ShouldProcessEvent(UserEvent userEvent)
        {
            // Event types not named in the switch are accepted by default.
            bool result = true;
            switch (userEvent.EventType)
            {
                // A logon or logout starts a new session by clearing the login-window flag and
                // both processed flags.
                case UserEventsDefs.UE_LOGON:
                case UserEventsDefs.UE_LOGOUT:
                    loginWindowIsOn = false;
                    lockedProcessed = false;
                    unlockedProcessed = false;
                    result = true;
                    break;

                // A lock passes only while loginwindow is active, no screen saver runs, and no
                // lock has passed yet. For example, after loginwindow activates, the first lock
                // passes and sets lockedProcessed, and a second lock is rejected.
                case UserEventsDefs.UE_LOCK:
                    if (!loginWindowIsOn ||
                        screenSaverIsOn  ||
                        lockedProcessed )
                    {
                        result = false;
                    }
                    else
                    {
                        lockedProcessed = true;
                        result = true;
                    }
                    break;

                // An unlock needs an earlier accepted lock and no earlier unlock. Because
                // lockedProcessed stays true after an unlock, later locks are rejected until the
                // session is reset.
                case UserEventsDefs.UE_UNLOCK:
                    if(!loginWindowIsOn  ||
                        screenSaverIsOn  ||
                        !lockedProcessed ||
                        unlockedProcessed)
                    {
                        result = false;
                    }
                    else
                    {
                        unlockedProcessed = true;
                        result = true;
                    }
                    break;

                case UserEventsDefs.UE_LOGON_FAILED:
                    // User is already logged on and event is not from loginwindow
                    if (userEvent.IsAlreadyLogon && !userEvent.IsFromLoginWindow)
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }
                    break;

                // These types are always rejected, including the screen saver events made in
                // ProcessEventReceivedAsync. Those events are therefore only logged as ignored and
                // never routed.
                case UserEventsDefs.UE_SLEEP:
                case UserEventsDefs.UE_WAKE:
                case UserEventsDefs.UE_BOOT:
                case UserEventsDefs.UE_SHUTDOWN:
                case UserEventsDefs.UE_SCREEN_SAVER_ON:
                case UserEventsDefs.UE_SCREEN_SAVER_OFF:
                    result = false;
                    break;
            }
            return result;
        }
        
        private async Task ProcessEventReceivedAsync(ProcessEvent e)
        {
            // The branches are tested in order and at most one runs. A screen saver start is found
            // by a substring match on the path.
            if (e.Path.Contains("ScreenSaverEngine") && e.EventType == ProcessEventsDefs.PE_PROCESS_STARTED)
            {
                Logger.LogInformation("Screen Saver activated");

                screenSaverIsOn = true;
                // The pid is stored so that only this process ending turns the screen saver state
                // off.
                screenSaverPid = e.Pid;

                UserEvent userEvent = new UserEvent();
                userEvent.EventType = UserEventsDefs.UE_SCREEN_SAVER_ON;
                userEvent.Uid = e.Uid;
                userEvent.Username = e.UserName;

                await UserEventReceivedAsync(userEvent);
            }
            else if(screenSaverIsOn == true && e.EventType == ProcessEventsDefs.PE_PROCESS_ENDED && e.Pid == screenSaverPid)
            {
                Logger.LogInformation("Screen Saver deactivated");

                screenSaverIsOn = false;
                screenSaverPid = 0;

                UserEvent userEvent = new UserEvent();
                userEvent.EventType = UserEventsDefs.UE_SCREEN_SAVER_OFF;
                userEvent.Uid = e.Uid;
                // Unlike the on event, the off event also copies Sid.
                userEvent.Sid = e.Sid;
                userEvent.Username = e.UserName;

                await UserEventReceivedAsync(userEvent);
            }
            else if(e.Path.Equals("/System/Library/CoreServices/loginwindow.app/Contents/MacOS/loginwindow") && e.EventType == ProcessEventsDefs.PE_PROCESS_ACTIVATED)
            {
                // Unlike the screen saver test, this branch needs an exact path match and an
                // activation event.
                logonPid = e.Pid;
                loginWindowIsOn = true;
                Logger.LogInformation("Login Windows activated");
            }
            else if(e.Pid == logonPid && e.EventType == ProcessEventsDefs.PE_PROCESS_DEACTIVATED)
            {
                // Deactivation resets the session flags as a logon does, but it leaves the screen
                // saver state as it is.
                loginWindowIsOn = false;
                lockedProcessed = false;
                unlockedProcessed = false;
                Logger.LogInformation("Login Windows deactivated");
            }
        }
    }
}
