/*
 * Builds the device and OS attributes attached to events on macOS. Device facts come from the
 * native getDeviceInfo export, marshaled into a fixed-layout struct. The OS name and version come
 * from running plutil on SystemVersion.plist and parsing its JSON output. Each source falls back
 * to placeholder defaults on its own when it fails, so GetDecoration always returns a fully
 * populated EventDecorationAttributes.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using CliWrap;
using CliWrap.Buffered;
using Fenrerix.Common.Utils;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Fenrerix.MacOS.Utils;

public class EventDecorationAttributesGetter : IEventDecorationAttributesGetter
{
    private const string Library = "libMacOSNative.dylib";

    private readonly ILogger<EventDecorationAttributesGetter> _logger;

    /// <summary>
    /// Field order, the ANSI charset and the sizes must match the native struct exactly: six inline
    /// 256-character buffers followed by a 64-bit integer. Reordering or resizing a field shifts
    /// every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    [ExcludeFromCodeCoverage(Justification = "Interop Boilerplate")]
    [SuppressMessage(category: "Style",
        checkId: "IDE0051:Remove unused private members",
        Justification = "These are fields used by the interop layer.")]
    private readonly struct DeviceInfo
    {
        /// <summary>
        /// ByValTStr reads the inline buffer up to its first null terminator, so each string holds
        /// at most 255 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        private readonly string _vendor;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        private readonly string _model;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        private readonly string _serial;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        private readonly string _computerName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        private readonly string _processor;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        private readonly string _systemType;

        [MarshalAs(UnmanagedType.U8)]
        private readonly ulong _memoryBytes;

        /// <summary>
        /// Each getter copies the marshaled field into a new string.
        /// </summary>
        public string GetVendor()
        {
            return new string(_vendor);
        }

        public string GetModel()
        {
            return new string(_model);
        }

        public string GetSerial()
        {
            return new string(_serial);
        }

        public string GetComputerName()
        {
            return new string(_computerName);
        }

        public string GetProcessor()
        {
            return new string(_processor);
        }

        public string GetSystemType()
        {
            return new string(_systemType);
        }

        public ulong GetMemoryBytes()
        {
            return _memoryBytes;
        }
    }

    /// <summary>
    /// GetDecoration fills this struct through the managed GetOSInfo method, which uses the public
    /// constructor below to derive the version numbers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    [ExcludeFromCodeCoverage(Justification = "Interop Boilerplate")]
    [SuppressMessage("ReSharper", "NotAccessedField.Local")]
    private readonly struct OSInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        private readonly string _name;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        private readonly string _version;

        [MarshalAs(UnmanagedType.U4)]
        private readonly int _majorVersion;

        [MarshalAs(UnmanagedType.U4)]
        private readonly int _minorVersion;

        /// <summary>
        /// The major and minor numbers come from the first two dot-separated parts. For example,
        /// "12.6.1" gives 12 and 6, while "12" alone leaves both at 0. A non-numeric part makes
        /// int.Parse throw; GetOSInfo catches that and reports failure.
        /// </summary>
        public OSInfo(string name, string version)
        {
            _name = name;
            _version = version;
            _majorVersion = 0;
            _minorVersion = 0;

            string[] versionComponents = version.Split('.');

            if (versionComponents.Length >= 2)
            {
                _majorVersion = int.Parse(versionComponents[0]);
                _minorVersion = int.Parse(versionComponents[1]);
            }
        }

        public string GetName()
        {
            return new string(_name);
        }

        public string GetVersion()
        {
            return new string(_version);
        }

        public string GetMajorVersion()
        {
            return Convert.ToString(_majorVersion);
        }

        public string GetMinorVersion()
        {
            return Convert.ToString(_minorVersion);
        }
    }

    [DllImport(Library, EntryPoint = "getDeviceInfo", SetLastError = false)]
    private static extern bool getDeviceInfo(out DeviceInfo deviceInfo);

    [DllImport(Library, EntryPoint = "getOSInfo", SetLastError = false)]
    private static extern bool getOSInfo(out OSInfo osInfo);

    public EventDecorationAttributesGetter(ILogger<EventDecorationAttributesGetter> logger)
    {
        _logger = logger;
    }

    public void GetDecoration(out EventDecorationAttributes attributes)
    {
        // These placeholders survive only for the source whose lookup fails.
        string deviceName = "Not Available";
        string deviceSerialNo = "Not Available";
        string deviceModel = "Mac";
        string deviceMake = "Apple";
        string processor = "Unknown";
        string systemType = "Unknown";
        ulong memoryBytes = 0;
        string osNameVersion = "Mac OS X";
        string osVersion = "11.0.1";
        string osMajorVersion = "11";
        string osMinorVersion = "0";

        // The device block is all or nothing: on failure, every device field keeps its
        // placeholder.
        if (getDeviceInfo(out DeviceInfo device))
        {
            deviceName = device.GetComputerName();
            deviceSerialNo = device.GetSerial();
            deviceModel = device.GetModel();
            deviceMake = device.GetVendor();
            processor = device.GetProcessor();
            systemType = device.GetSystemType();
            memoryBytes = device.GetMemoryBytes();
        }
        else
        {
            _logger.LogError("getDeviceInfo failed. Using place holder values for device decorators.");
        }

        if (GetOSInfo(out OSInfo os))
        {
            osNameVersion = os.GetName();
            osVersion = os.GetVersion();
            osMajorVersion = os.GetMajorVersion();
            osMinorVersion = os.GetMinorVersion();
        }
        else
        {
            // Keep the default values.
            _logger.LogError("getOSInfo failed. Using place holder values for OS decorators.");
        }

        attributes = new EventDecorationAttributes
        {
            Platform = "macos",
            DeviceName = deviceName,
            DeviceSerialNo = deviceSerialNo,
            DeviceModel = deviceModel,
            DeviceMake = deviceMake,
            Processor = processor,
            SystemType = systemType,
            MemoryBytes = memoryBytes,
            OSNameVersion = osNameVersion,
            OSVersion = osVersion,
            OSMajorVersion = osMajorVersion,
            OSMinorVersion = osMinorVersion,
        };
    }

    private bool GetOSInfo(out OSInfo osInfo)
    {
        // The out parameter must be assigned on every path. On failure the default struct is
        // returned, and GetDecoration does not read it.
        osInfo = new OSInfo();

        try
        {
            const string plutilPath = "/usr/bin/plutil";
            // "-o -" makes plutil write the converted JSON to standard output instead of a file.
            const string arguments = "-convert json /System/Library/CoreServices/SystemVersion.plist -o -";

            // Blocks on the task until the command finishes. A failure to run the command ends up
            // in the catch below.
            BufferedCommandResult result = Cli.Wrap(plutilPath)
                .WithArguments(arguments)
                .ExecuteBufferedAsync().Task.Result;

            Dictionary<string, string> systemVersion =
                JsonConvert.DeserializeObject<Dictionary<string, string>>(result.StandardOutput.ToString())!;

            // Indexing throws KeyNotFoundException if either key is missing; the catch below turns
            // that into a false result.
            osInfo = new OSInfo(systemVersion["ProductName"], systemVersion["ProductVersion"]);

            return true;
        }
        catch (Exception e)
        {
            // Only the exception message is logged; the stack trace is dropped.
            _logger.LogError("Error GetOSInfo(): {errorStr}", e.Message);
        }

        return false;
    }
}
