/*
 * Holds one per-application resource sample as plain settable properties that callers fill in.
 * ToString renders the values as a quoted key/value text line, and DataDictionary turns them into
 * a string map. Apart from the event labels and trigger_time, both use AttributeNames constants as
 * keys, so the two outputs share key names.
 */
using System;
using System.Collections.Generic;
using Fenrerix.Common.Targets;
using Fenrerix.Common.Targets.Intelligence;

namespace Fenrerix.MacOS.NativeWrappers
{
    public class AppResourceConsumerEvent : IIntelligenceEvent
    {
        /// <summary>
        /// Copied as raw digits into trigger_time by both ToString and DataDictionary, with no unit
        /// conversion here.
        /// </summary>
        public UInt64 Timestamp { get; set; }
        
        public string EventType => "resource_consumption";
        public string EventName => "app_resource_consumption";
        
        public UInt32 ProcessCount { get; set; }
        public float CpuUsagePercent { get; set; }
        public float MemoryUsagePercent { get; set; }
        public float GpuUsagePercent0 { get; set; }
        public float GpuUsagePercent1 { get; set; }
        public float GpuUsagePercent2 { get; set; }
        public ulong DiskIOBytesPerSec { get; set; }
        public ulong NetworkInterfaceBytesPerSec { get; set; }
        public string? User { get; set; }
        public string? PackageName { get; set; }
        public string? ProcessName { get; set; }

        /// <summary>
        /// Every value, numbers included, is wrapped in quotes, e.g. a ProcessCount of 3 appears as
        /// "3".
        /// </summary>
        public override string ToString() {
            return "{" + $"\"EventType\" : \"{EventType}\", \"EventName\" : \"{EventName}\", "
                       + $"\"trigger_time\" : \"{Timestamp}\", "
                       + $"\"{AttributeNames.ProcessCount}\" : \"{ProcessCount}\", "
                       + $"\"{AttributeNames.ProcessorUsagePercentage}\" : \"{CpuUsagePercent}\" "
                       + $"\"{AttributeNames.MemoryUsagePercentage}\" : \"{MemoryUsagePercent}\" "
                       + $"\"{AttributeNames.DiskIOBytesSec}\" : \"{DiskIOBytesPerSec}\" "
                       + $"\"{AttributeNames.User}\" : \"{User}\" "
                       + $"\"{AttributeNames.PackageName}\" : \"{PackageName}\" "
                       + $"\"{AttributeNames.ProcessName}\" : \"{ProcessName}\" "
                       + "}";
        }

        /// <summary>
        /// Convert.ToString on the float percentages uses the current culture, so 12.5 can become
        /// "12,5" where the decimal separator is a comma. User and PackageName may be stored as
        /// null values. The indexer-style initializer assigns through the indexer, so two equal
        /// keys would leave the later value rather than throw.
        /// </summary>
        public Dictionary<string, string> DataDictionary() => 
            new Dictionary<string, string>(){
                ["event_name"] = EventName,
                ["event_type"] = EventType,
                ["trigger_time"] = Convert.ToString(Timestamp),
                [AttributeNames.ProcessCount] = Convert.ToString(ProcessCount),
                [AttributeNames.ProcessorUsagePercentage] = Convert.ToString(CpuUsagePercent),
                [AttributeNames.MemoryUsagePercentage] = Convert.ToString(MemoryUsagePercent),
                [AttributeNames.DiskIOBytesSec] = Convert.ToString(DiskIOBytesPerSec),
                [AttributeNames.User] = User,
                [AttributeNames.PackageName] = PackageName,
            };
    }
    
}
