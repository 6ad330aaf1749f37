/*
 * Holds one device-wide resource sample: CPU, memory, disk and network rates plus three fixed GPU
 * slots. Each slot pairs a name with a usage percentage by index 0, 1 or 2. Callers fill the
 * settable properties. ToString renders them as quoted text and DataDictionary as a string map,
 * both keyed by AttributeNames constants except for the event labels and trigger_time.
 */
using System;
using System.Collections.Generic;
using Fenrerix.Common.Targets;
using Fenrerix.Common.Targets.Intelligence;

namespace Fenrerix.MacOS.NativeWrappers
{
	public class DeviceResourceConsumerEvent : IIntelligenceEvent
	{
		/// <summary>
		/// Copied as raw digits into trigger_time, with no unit conversion here.
		/// </summary>
		public UInt64 Timestamp { get; set; }
		
		public string EventType => "resource_consumption";
        public string EventName => "device_resource_consumption";
        
		public float CpuUsagePercent { get; set; }
		public float MemoryUsagePercent { get; set; }
		public ulong DiskIOBytesPerSec { get; set; }
		public ulong NetworkInterfaceBytesPerSec { get; set; }
		
		/// <summary>
		/// Slot n's percentage is always emitted next to GpuName n, so the index is what ties a
		/// usage value to its GPU.
		/// </summary>
		public float GpuUsagePercent0 { get; set; }
		public float GpuUsagePercent1 { get; set; }
		public float GpuUsagePercent2 { get; set; }
		
		/// <summary>
		/// Any of these may stay null, and DataDictionary then stores a null value under that
		/// slot's name key.
		/// </summary>
		public string? GpuName0 { get; set; }
		public string? GpuName1 { get; set; }
		public string? GpuName2 { get; set; }

		/// <summary>
		/// Every value is wrapped in quotes, and the two leading labels use lowercase keys
		/// event_type and event_name.
		/// </summary>
		public override string ToString() {
			return "{" + $"\"event_type\" : \"{EventType}\", \"event_name\" : \"{EventName}\", "
			           + $"\"trigger_time\" : \"{Timestamp}\", "
			           + $"\"{AttributeNames.ProcessorUsagePercentage}\" : \"{CpuUsagePercent}\" "
			             + $"\"{AttributeNames.MemoryUsagePercentage}\" : \"{MemoryUsagePercent}\" "
			             + $"\"{AttributeNames.DiskIOBytesSec}\" : \"{DiskIOBytesPerSec}\" "
			             + $"\"{AttributeNames.NetworkInterfaceBytesSec}\" : \"{NetworkInterfaceBytesPerSec}\" "
			             + $"\"{AttributeNames.GpuName0}\" : \"{GpuName0}\" "
			             + $"\"{AttributeNames.GpuUsagePercentage0}\" : \"{GpuUsagePercent0}\" "
			             + $"\"{AttributeNames.GpuName1}\" : \"{GpuName1}\" "
			             + $"\"{AttributeNames.GpuUsagePercentage1}\" : \"{GpuUsagePercent1}\" "
			             + $"\"{AttributeNames.GpuName2}\" : \"{GpuName2}\" "
			             + $"\"{AttributeNames.GpuUsagePercentage2}\" : \"{GpuUsagePercent2}\" "
			             + "}";
		}

		/// <summary>
		/// Writes every measured property, and all three GPU slots appear whether or not they are
		/// filled. The float percentages are converted with the current culture, so 7.5 can become
		/// "7,5". Equal keys in the indexer-style initializer would overwrite rather than throw.
		/// </summary>
		public Dictionary<string, string> DataDictionary() =>
                    new Dictionary<string, string>(){
				["event_name"] = EventName,
				["event_type"] = EventType,
				["trigger_time"] = Convert.ToString(Timestamp),
				[AttributeNames.ProcessorUsagePercentage] = Convert.ToString(CpuUsagePercent),
				[AttributeNames.MemoryUsagePercentage] = Convert.ToString(MemoryUsagePercent),
				[AttributeNames.DiskIOBytesSec] = Convert.ToString(DiskIOBytesPerSec),
				[AttributeNames.NetworkInterfaceBytesSec] = Convert.ToString(NetworkInterfaceBytesPerSec),
				[AttributeNames.GpuName0] = GpuName0,
				[AttributeNames.GpuUsagePercentage0] = Convert.ToString(GpuUsagePercent0),
				[AttributeNames.GpuName1] = GpuName1,
				[AttributeNames.GpuUsagePercentage1] = Convert.ToString(GpuUsagePercent1),
				[AttributeNames.GpuName2] = GpuName2,
				[AttributeNames.GpuUsagePercentage2] = Convert.ToString(GpuUsagePercent2),
			};
	}
}
