/*
 * Reads the boot and shutdown times through the getBootTime and getShutdownTime exports of the
 * native library. Each value is returned through an out parameter together with a success flag,
 * and a native failure is logged at debug level.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using CliWrap;
using CliWrap.Buffered;
using Fenrerix.Common.Utils;
using Microsoft.Extensions.Logging;

// ReSharper disable InconsistentNaming

namespace Fenrerix.MacOS.Utils
{
    /// <summary>
    /// A class for getting event values that are not available in the OSQuery 'event_log' table.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "LowPriority")]
    public class DeviceEventsTimeLog : IDeviceEventsTimeLog
    {
        /// <summary>
        /// Resolved by the runtime on the first call. If the library cannot be loaded, the call
        /// throws, and neither method catches that.
        /// </summary>
        private const string Library = "libMacOSNative.dylib";

        private readonly ILogger<DeviceEventsTimeLog> _logger;

        [DllImport(Library, EntryPoint = "getBootTime", SetLastError = false)]
        private static extern bool getBootTime(out ulong time);

        [DllImport(Library, EntryPoint = "getShutdownTime", SetLastError = false)]
        private static extern bool getShutdownTime(out ulong time);

        public DeviceEventsTimeLog(ILogger<DeviceEventsTimeLog> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The native boolean is passed through unchanged. Callers must check the return value
        /// before using the time, whose unit the native side defines.
        /// </summary>
        public bool GetBootTime(out ulong time)
        {
            if (!getBootTime(out time))
            {
                _logger.LogDebug("Cannot get the boot time.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works like GetBootTime, using the shutdown export.
        /// </summary>
        public bool GetShutdownTime(out ulong time)
        {
            if (!getShutdownTime(out time))
            {
                _logger.LogDebug("Cannot get the shutdown time.");
                return false;
            }

            return true;
        }
    }
}
