/*
 * Mirrors the native library's event records as sequential structs, so a callback can read them
 * straight from native memory. Field order, types and sizes must match the native definitions
 * exactly, since one wrong field shifts every field after it. String fields are kept as nint
 * pointers and turned into text on each getter call by Marshal.PtrToStringAnsi, which returns null
 * for a zero pointer and copies the text into a new managed string each time. DevicePerfEventData
 * differs: it holds its text and arrays inline and needs marshalling into managed arrays.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Fenrerix.MacOS.NativeWrappers
{
    // Records that the native library hands to the event callbacks. Sequential layouts with the
    // native field order; strings are pointers to native ANSI text owned by the native side.

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct AppCrashEventData
    {
        /// <summary>
        /// Pointers are 8 bytes on 64-bit, so the four pointers fill offsets 0 to 31, _appTimestamp
        /// sits at 32 and _crashTime at 40.
        /// </summary>
        readonly nint _application;
        readonly nint _appPath;
        readonly nint _appVersion;
        readonly nint _appPublisher;
        readonly ulong _appTimestamp;
        readonly ulong _crashTime;
        readonly nint _user;
        readonly nint _module;
        readonly nint _modulePath;
        readonly nint _moduleVersion;
        readonly ulong _moduleTimestamp;

        /// <summary>
        /// Each getter dereferences the pointer on every call, so it must run only while the native
        /// side keeps that text alive; the string it returns is a managed copy and stays valid
        /// afterwards.
        /// </summary>
        public string GetApplication() => Marshal.PtrToStringAnsi(_application);
        public string GetAppPath() => Marshal.PtrToStringAnsi(_appPath);
        public string GetAppVersion() => Marshal.PtrToStringAnsi(_appVersion);
        public string GetAppPublisher() => Marshal.PtrToStringAnsi(_appPublisher);
        /// <summary>
        /// Timestamps and times are passed through as raw ulong values with no unit conversion.
        /// </summary>
        public ulong GetAppTimestamp() => _appTimestamp;
        public ulong GetCrashTime() => _crashTime;
        public string GetUser() => Marshal.PtrToStringAnsi(_user);
        public string GetModule() => Marshal.PtrToStringAnsi(_module);
        public string GetModulePath() => Marshal.PtrToStringAnsi(_modulePath);
        public string GetModuleVersion() => Marshal.PtrToStringAnsi(_moduleVersion);
        public ulong GetModuleTimestamp() => _moduleTimestamp;
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct AppHangEventData
    {
        /// <summary>
        /// Four pointers then one ulong, all 8 bytes wide, so there is no padding and the record is
        /// 40 bytes on 64-bit.
        /// </summary>
        readonly nint _application;
        readonly nint _appPath;
        readonly nint _version;
        readonly nint _publisher;
        readonly ulong _duration;

        public string GetApplication() => Marshal.PtrToStringAnsi(_application);
        public string GetAppPath() => Marshal.PtrToStringAnsi(_appPath);
        public string GetVersion() => Marshal.PtrToStringAnsi(_version);
        public string GetPublisher() => Marshal.PtrToStringAnsi(_publisher);
        public ulong GetDuration() => _duration;
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct AppUnresponsiveEventData
    {
        /// <summary>
        /// The 4-byte _pid is followed by a pointer that must be 8-aligned, so on 64-bit four
        /// padding bytes follow it and _application sits at offset 8, not 4.
        /// </summary>
        readonly int _pid;
        readonly nint _application;
        readonly nint _appPath;
        readonly nint _user;
        readonly nint _version;
        readonly nint _publisher;
        readonly ulong _duration;

        public int GetPid() => _pid;
        public string GetApplication() => Marshal.PtrToStringAnsi(_application);
        public string GetAppPath() => Marshal.PtrToStringAnsi(_appPath);
        public string GetUser() => Marshal.PtrToStringAnsi(_user);
        public string GetVersion() => Marshal.PtrToStringAnsi(_version);
        public string GetPublisher() => Marshal.PtrToStringAnsi(_publisher);
        public ulong GetDuration() => _duration;
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct AssetEventData
    {
        readonly nint _processor;
        readonly nint _firmwareVersion;
        readonly nint _systemType;
        readonly nint _timeZone;
        /// <summary>
        /// After four pointers (0 to 31) come the ulong at 32, the double at 40 and the float at
        /// 48; the record is padded to 56 bytes to keep 8-byte alignment.
        /// </summary>
        readonly ulong _memoryBytes;
        readonly double _diskFreeSpace;
        readonly float _diskFreeSpacePercentage;

        public string GetProcessor() => Marshal.PtrToStringAnsi(_processor);
        public string GetFirmwareVersion() => Marshal.PtrToStringAnsi(_firmwareVersion);
        public string GetSystemType() => Marshal.PtrToStringAnsi(_systemType);
        public string GetTimeZone() => Marshal.PtrToStringAnsi(_timeZone);
        public ulong GetMemoryBytes() => _memoryBytes;
        public double GetDiskFreeSpace() => _diskFreeSpace;
        public float GetDiskFreeSpacePercentage() => _diskFreeSpacePercentage;
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceEventData
    {
        /// <summary>
        /// EventType is kept as a raw int. The two ints fill 8 bytes exactly, so Timestamp lands at
        /// offset 8 and the pointers at 16, 24 and 32 with no padding.
        /// </summary>
        public int EventType;
        public int Pid;
        public ulong Timestamp;
        readonly nint _serviceName;
        readonly nint _imageName;
        readonly nint _userName;

        public string GetServiceName() => Marshal.PtrToStringAnsi(_serviceName);
        public string GetImageName() => Marshal.PtrToStringAnsi(_imageName);
        public string GetUserName() => Marshal.PtrToStringAnsi(_userName);
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemCrashEventData
    {
        /// <summary>
        /// All fields here and in SystemUpdateEventData are 8 bytes, so neither record has padding.
        /// </summary>
        readonly ulong _crashTime;
        readonly nint _processName;
        readonly nint _stackTrace;

        public ulong GetCrashTime() => _crashTime;
        public string GetProcessName() => Marshal.PtrToStringAnsi(_processName);
        public string GetStackTrace() => Marshal.PtrToStringAnsi(_stackTrace);
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemUpdateEventData
    {
        readonly ulong _installTime;
        readonly nint _name;
        readonly nint _version;

        public ulong GetInstallTime() => _installTime;
        public string GetName() => Marshal.PtrToStringAnsi(_name);
        public string GetVersion() => Marshal.PtrToStringAnsi(_version);
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct DeviceResourceConsumerData
    {
        /// <summary>
        /// Each GPU name pointer follows a 4-byte float and must be 8-aligned, so padding follows
        /// those floats: _gpuName0 is at 24, _gpuName1 at 40 (not 36), _gpuName2 at 56, and the
        /// record is 72 bytes. An unused slot with a zero pointer gives a null name.
        /// </summary>
        public float CpuUsagePercent;
        public float MemoryUsagePercent;
        public ulong DiskIOBytesPerSec;
        public ulong NetworkInterfaceBytesPerSec;
        readonly nint _gpuName0;
        public float GpuUsagePercent0;
        readonly nint _gpuName1;
        public float GpuUsagePercent1;
        readonly nint _gpuName2;
        public float GpuUsagePercent2;

        public string GetGpuName0() => Marshal.PtrToStringAnsi(_gpuName0);
        public string GetGpuName1() => Marshal.PtrToStringAnsi(_gpuName1);
        public string GetGpuName2() => Marshal.PtrToStringAnsi(_gpuName2);
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct AppResourceConsumerData
    {
        /// <summary>
        /// The uint and five floats fill exactly 24 bytes, so the two ulongs sit at 24 and 32 and
        /// the pointers at 40, 48 and 56 with no padding.
        /// </summary>
        public uint ProcessCount;
        public float CpuUsagePercent;
        public float MemoryUsagePercent;
        public float GpuUsagePercent0;
        public float GpuUsagePercent1;
        public float GpuUsagePercent2;
        public ulong DiskIOBytesPerSec;
        public ulong NetworkInterfaceBytesPerSec;
        readonly nint _user;
        readonly nint _packageName;
        readonly nint _processName;

        public string GetUser() => Marshal.PtrToStringAnsi(_user);
        public string GetPackageName() => Marshal.PtrToStringAnsi(_packageName);
        public string GetProcessName() => Marshal.PtrToStringAnsi(_processName);
    }

    /// <summary>
    /// The records from here through BatteryUtilizationData are the parts of DevicePerfEventData;
    /// all of them except GpuUtilizationData hold only numbers.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct CpuUtilizationData
    {
        public float UserPercent;
        public float IdlePercent;
        public float SystemPercent;
        public float TotalTime;
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct GpuUtilizationData
    {
        /// <summary>
        /// The model name sits inline as a 128-byte ANSI buffer, not as a pointer; marshalling
        /// stops the text at the first null byte. The record is 132 bytes, and because of the
        /// string it is not blittable.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Model;
        public uint Utilization;
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct NetworkUtilizationData
    {
        public uint InErrors;
        public uint OutErrors;
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct DiskUtilizationData
    {
        public ulong ReadFrequency;
        public ulong WriteFrequency;
        public double TotalFreeSpaceMBs;
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct MemoryUtilizationData
    {
        public ulong CommittedBytesInUse;
        public float PagingFileUsage;
        public float UsagePercent;
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct ThermalUtilizationData
    {
        public ulong CpuTemperature;
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct BatteryUtilizationData
    {
        public float ChargeRate;
        public float DischargeRate;
        public ulong CapacityRemaining;
    }

    /// <summary>
    /// One device performance sample; GpuCount and BatteryCount tell how many entries of the
    /// fixed-size lists are valid.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DevicePerfEventData
    {
        /// <summary>
        /// These sizes are part of the layout and must match the native array sizes; changing one
        /// shifts every field after that array.
        /// </summary>
        public const int MaxGpuCount = 4;
        public const int MaxBatteryCount = 4;

        public CpuUtilizationData CpuUtilization;
        public uint GpuCount;
        /// <summary>
        /// Always exactly four entries are copied, whatever GpuCount says; e.g. with GpuCount 1,
        /// indexes 1 to 3 are present but hold nothing to use.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxGpuCount)]
        public GpuUtilizationData[] GpuUtilizationList;
        public NetworkUtilizationData NetworkUtilization;
        public DiskUtilizationData DiskUtilization;
        public MemoryUtilizationData MemoryUtilization;
        public ThermalUtilizationData ThermalUtilization;
        /// <summary>
        /// Works like GpuCount for the battery list: only the first BatteryCount of the four
        /// entries hold data.
        /// </summary>
        public uint BatteryCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxBatteryCount)]
        public BatteryUtilizationData[] BatteryUtilization;
    }

    /// <summary>
    /// This record and NetEventL2StatsData hold no pointers or inline text, so both are blittable
    /// and can be read directly without marshalling copies.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct NetEventDot11StatsData
    {
        public int Dot11Rssi;
        public int Dot11SignalQuality;
    }

    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct NetEventL2StatsData
    {
        /// <summary>
        /// Receive and transmit each carry an average rate and a link speed as separate ulongs,
        /// passed through unconverted.
        /// </summary>
        public ulong L2RxAvgBps;
        public ulong L2RxLinkSpeedBitsPs;
        public ulong L2TxAvgBps;
        public ulong L2TxLinkSpeedBitsPs;
    }
}
