/*
 * Carries one snapshot of host system information: processor, firmware, system type, time zone,
 * memory and free disk space. FromNative fills every property from the native record. ToString and
 * DataDictionary render the same values, the second under payload keys that differ from the
 * property names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Fenrerix.Common.Targets;

namespace Fenrerix.MacOS.NativeWrappers
{
    [ExcludeFromCodeCoverage]
    public class AssetEvent : IIntelligenceEvent
    {
        public string EventType => "asset_info";

        // Represents object fields
        public string? Processor { get; set; }
        public string? FirmwareVersion { get; set; }
        public string? SystemType { get; set; }
        public string? TimeZone { get; set; }
        public ulong MemoryBytes { get; set; }
        public double DiskFreeSpace { get; set; }
        public float DiskFreeSpacePercentage { get; set; }

        /// <summary>
        /// Calls each native getter once, in initializer order, and returns a new instance holding
        /// only the copied values.
        /// </summary>
        public static AssetEvent FromNative(AssetEventData native)
        {
            return new AssetEvent { Processor = native.GetProcessor(), FirmwareVersion = native.GetFirmwareVersion(), 
                SystemType =  native.GetSystemType(), TimeZone = native.GetTimeZone(), MemoryBytes = native.GetMemoryBytes(), 
                DiskFreeSpace = native.GetDiskFreeSpace(), DiskFreeSpacePercentage = native.GetDiskFreeSpacePercentage() };
        }

        /// <summary>
        /// Doubled braces produce literal braces, and values are inserted unquoted, e.g.
        /// MemoryBytes 8192 appears as "MemoryBytes" : 8192.
        /// </summary>
        public override string ToString() {
            return $"{{ \"EventType\" : \"{this.EventType}\", " +
                   $"\"Processor\" : {this.Processor}, " +
                   $"\"FirmwareVersion\" : {this.FirmwareVersion}, " +
                   $"\"SystemType\" : {this.SystemType}, " +
                   $"\"TimeZone\" : {this.TimeZone}, " +
                   $"\"MemoryBytes\" : {this.MemoryBytes}, " +
                   $"\"DiskFreeSpace\": {this.DiskFreeSpace}, " +
                   $"\"DiskFreeSpacePercentage\": {this.DiskFreeSpacePercentage} }}";
        }

        /// <summary>
        /// FirmwareVersion is stored under bios_version and MemoryBytes under
        /// physical_memory_bytes. The double and float disk values go through culture-sensitive
        /// Convert.ToString, so 1024.5 may become "1024,5". The ulong memory value is always plain
        /// digits.
        /// </summary>
        public Dictionary<string, string> DataDictionary() => new Dictionary<string, string>
        {
            ["event_type"] = EventType,
            ["processor"] = Processor,
            ["bios_version"] = FirmwareVersion,
            ["system_type"] = SystemType,
            ["time_zone"] = TimeZone,
            ["physical_memory_bytes"] = Convert.ToString(MemoryBytes),
            ["logicaldisk_free_space_mbytes"] = Convert.ToString(DiskFreeSpace),
            ["logicaldisk_free_space_percentage"] = Convert.ToString(DiskFreeSpacePercentage),
        };
    }
}
