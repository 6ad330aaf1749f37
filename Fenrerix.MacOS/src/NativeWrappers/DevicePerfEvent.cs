/*
 * Holds a single device performance snapshot copied from native data and converts it to other
 * forms. FromNative copies CPU, network, disk, memory and thermal values into flat properties. It
 * also builds one nested entry per GPU and one per battery. DataDictionary flattens everything
 * into string attributes: GPUs are numbered by index and battery values are summed. ToString
 * builds a JSON-like log string by concatenation, and GpuPerfInfosJson serializes only the GPU
 * list with Newtonsoft.Json.
 */
using Fenrerix.Common.Targets;
using Fenrerix.Common.Targets.Intelligence;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenrerix.MacOS.NativeWrappers
{
    [ExcludeFromCodeCoverage]
    public class DevicePerfEvent : IIntelligenceEvent
    {
        public DevicePerfEvent()
        {
            // Unix milliseconds in UTC at the moment of construction. FromNative assigns the value
            // again, so the two readings differ by at most the time the conversion takes.
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// One GPU reading, taken from one entry of the native GPU utilization list.
        /// </summary>
        public class GpuPerfInfo : IIntelligenceEvent
        {
            /// <summary>
            /// These lowercase names apply to Newtonsoft serialization through GpuPerfInfosJson;
            /// ToString and DataDictionary use "Name" and "Usage".
            /// </summary>
            [JsonProperty(PropertyName = "name")]
            public string Name { get; set; }

            [JsonProperty(PropertyName = "usage")]
            public uint Usage { get; set; }

            public override string ToString()
            {
                return "{" +
                    "\"Name\" : \"" + Name + "\", " +
                    $"\"Usage\" : \"{Usage}\" " +
                    "}";
            }

            /// <summary>
            /// Usage is stored as text, so that this matches the string-to-string shape of the
            /// outer DataDictionary.
            /// </summary>
            public Dictionary<string, string> DataDictionary()
            {
                return new()
                {
                    ["Name"] = Name,
                    ["Usage"] = Convert.ToString(Usage)
                };
            }
        }

        public long Timestamp { get; set; }
        public string EventType => "device_performance";

        public string EventName => "Performance Counters";

        public float CPUUserPercent { get; set; }

        public float CPUIdlePercent { get; set; }

        public float CPUSystemPercent { get; set; }

        public float CPUTotalTime { get; set; }

        public List<GpuPerfInfo> GPUPerfInfos { get; set; }

        public uint NetworkTotalInboundErrors { get; set; }

        public uint NetworkTotalOutboundErrors { get; set; }

        public ulong DiskTotalReadFrequency { get; set; }

        public ulong DiskTotalWriteFrequency { get; set; }

        public double DiskTotalFreeSpaceMBs { get; set; }

        public ulong MemoryCommitedBytesInUse { get; set; }

        public float MemoryPagingFileUsage { get; set; }

        public float MemoryUsagePercent { get; set; }

        public ulong ThermalZoneInformationZoneTemperature { get; set; }

        /// <summary>
        /// One battery reading; DataDictionary adds these up across all batteries instead of
        /// listing them one by one.
        /// </summary>
        public class BatteryPerfInfo : IIntelligenceEvent
        {
            public float ChargeRate { get; set; }

            public float DischargeRate { get; set; }

            public ulong RemainingCapacity { get; set; }

            public override string ToString()
            {
                return "{" +
                    $"\"ChargeRate\" : \"{ChargeRate}\", " +
                    $"\"DischargeRate\" : \"{DischargeRate}\" " +
                    $"\"RemainingCapacity\" : \"{RemainingCapacity}\" " +
                    "}";
            }

            public Dictionary<string, string> DataDictionary()
            {
                return new()
                {
                    ["ChargeRate"] = Convert.ToString(ChargeRate),
                    ["DischargeRate"] = Convert.ToString(DischargeRate),
                    ["RemainingCapacity"] = Convert.ToString(RemainingCapacity)
                };
            }
        }

        public List<BatteryPerfInfo> BatteryPerfInfos { get; set; }

        /// <summary>
        /// Any exception from serialization yields an empty string, so callers that read this
        /// property never have to handle a throw.
        /// </summary>
        public string GpuPerfInfosJson
        {
            get
            {
                try
                {
                    return JsonConvert.SerializeObject(GPUPerfInfos);
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Reads every native sub-structure on each call; the native GPU and battery lists must
        /// hold at least GpuCount and BatteryCount entries.
        /// </summary>
        public static DevicePerfEvent FromNative(DevicePerfEventData native)
        {
            var e = new DevicePerfEvent
            {
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                CPUUserPercent = native.CpuUtilization.UserPercent,
                CPUIdlePercent = native.CpuUtilization.IdlePercent,
                CPUSystemPercent = native.CpuUtilization.SystemPercent,
                CPUTotalTime = native.CpuUtilization.TotalTime
            };
            // The list is created even when GpuCount is zero. ToString and DataDictionary read
            // Count from it without a null check, and an instance built only through the public
            // constructor has null lists.
            e.GPUPerfInfos = new List<GpuPerfInfo>();
            // Driven by the native count, not by the length of the native list, so the count
            // decides how many entries are copied.
            for (int i = 0; i < native.GpuCount; i++)
            {
                var gpu = new GpuPerfInfo()
                {
                    Name = native.GpuUtilizationList[i].Model,
                    Usage = native.GpuUtilizationList[i].Utilization
                };
                e.GPUPerfInfos.Add(gpu);
            }
            e.NetworkTotalInboundErrors = native.NetworkUtilization.InErrors;
            e.NetworkTotalOutboundErrors = native.NetworkUtilization.OutErrors;
            e.DiskTotalReadFrequency = native.DiskUtilization.ReadFrequency;
            e.DiskTotalWriteFrequency = native.DiskUtilization.WriteFrequency;
            e.DiskTotalFreeSpaceMBs = native.DiskUtilization.TotalFreeSpaceMBs;
            e.MemoryCommitedBytesInUse = native.MemoryUtilization.CommittedBytesInUse;
            e.MemoryPagingFileUsage = native.MemoryUtilization.PagingFileUsage;
            e.MemoryUsagePercent = native.MemoryUtilization.UsagePercent;
            e.ThermalZoneInformationZoneTemperature = native.ThermalUtilization.CpuTemperature;
            // Like the GPU list, this is always created, so a machine with no battery gets an
            // empty list rather than null.
            e.BatteryPerfInfos = new List<BatteryPerfInfo>();
            for (int i = 0; i < native.BatteryCount; i++)
            {
                var battery = new BatteryPerfInfo()
                {
                    ChargeRate = native.BatteryUtilization[i].ChargeRate,
                    DischargeRate = native.BatteryUtilization[i].DischargeRate,
                    RemainingCapacity = native.BatteryUtilization[i].CapacityRemaining
                };
                e.BatteryPerfInfos.Add(battery);
            }

            return e;
        }

        public override string ToString()
        {
            // With no GPUs, the seed is "NA" in quotes and Aggregate adds nothing. Otherwise the
            // seed is empty and each entry is followed by ", ", then the trailing comma and space
            // are trimmed. For example, two GPUs give "{gpu0}, {gpu1}".
            string tmpGPUStr = (GPUPerfInfos.Count > 0) ? string.Empty : "\"NA\"";
            char[] charsToTrim = { ',', ' ' };
            tmpGPUStr = GPUPerfInfos.Aggregate(tmpGPUStr, (current, gpuPerfInfo) => current + $"{gpuPerfInfo}" + ", ").TrimEnd(charsToTrim);
            string tmpBatteryStr = (BatteryPerfInfos.Count > 0) ? string.Empty : "\"NA\"";
            // The battery string is built by the same seed, append and trim steps as the GPU
            // string.
            tmpBatteryStr = BatteryPerfInfos.Aggregate(tmpBatteryStr, (current, batteryPerfInfo) => current + $"{batteryPerfInfo}" + ", ").TrimEnd(charsToTrim);

            // Assembled by hand, not with the serializer; numbers are written inside quotes as
            // strings.
            return "{\"EventType\" : \"" + EventType + "\", \"EventName\" : \"" + EventName + "\", " +
                $"\"CPUUserPercent\" : \"{CPUUserPercent}\", " +
                $"\"CPUSystemPercent\" : \"{CPUSystemPercent}\", " +
                $"\"CPUIdlePercent\" : \"{CPUIdlePercent}\", " +
                $"\"CPUTotalTime\" : \"{CPUTotalTime}\", " +
                "\"GPUPerfInfos\" : " + tmpGPUStr + " " +
                $"\"NetworkTotalInboundErrors\" : \"{NetworkTotalInboundErrors}\", " +
                $"\"NetworkTotalOutboundErrors\" : \"{NetworkTotalOutboundErrors}\", " +
                $"\"DiskTotalReadFrequency\" : \"{DiskTotalReadFrequency}\", " +
                $"\"DiskTotalWriteFrequency\" : \"{DiskTotalWriteFrequency}\", " +
                $"\"DiskTotalFreeSpaceMBs\" : \"{DiskTotalFreeSpaceMBs}\", " +
                $"\"MemoryCommitedBytesInUse\" : \"{MemoryCommitedBytesInUse}\", " +
                $"\"MemoryPagingFileUsage\" : \"{MemoryPagingFileUsage}\", " +
                $"\"MemoryUsagePercent\" : \"{MemoryUsagePercent}\", " +
                $"\"ThermalZoneInformationZoneTemperature\" : \"{ThermalZoneInformationZoneTemperature}\", " +
                $"\"BatteryPerfInfos\" : \"{tmpBatteryStr}\", " +
                "}";
        }

        /// <summary>
        /// The event name and type are written as literals, and every other fixed key comes from
        /// AttributeNames.
        /// </summary>
        public Dictionary<string, string> DataDictionary()
        {
            var dict = new Dictionary<string, string>
            {
                ["event_name"] = "Performance Counters",
                ["event_type"] = "device_performance",
                [AttributeNames.ProcessorTotalUserTotalTime] = Convert.ToString(CPUUserPercent),
                [AttributeNames.ProcessorTotalIdleTotalTime] = Convert.ToString(CPUIdlePercent),
                [AttributeNames.ProcessorTotalPrivilegedTotalTime] = Convert.ToString(CPUSystemPercent),
                [AttributeNames.ProcessorTotalProcessorTotalTime] = Convert.ToString(CPUTotalTime),
                [AttributeNames.NetworkInterfacePacketsInboundErrors] = Convert.ToString(NetworkTotalInboundErrors),
                [AttributeNames.NetworkInterfacePacketsOutboundErrors] = Convert.ToString(NetworkTotalOutboundErrors),
                [AttributeNames.DiskTotalReadFrequency] = Convert.ToString(DiskTotalReadFrequency),
                [AttributeNames.DiskTotalWriteFrequency] = Convert.ToString(DiskTotalWriteFrequency),
                [AttributeNames.DiskTotalFreeSpaceMBs] = Convert.ToString(DiskTotalFreeSpaceMBs),
                [AttributeNames.MemoryCommitedBytesInUse] = Convert.ToString(MemoryCommitedBytesInUse),
                [AttributeNames.MemoryPagingFileUsage] = Convert.ToString(MemoryPagingFileUsage),
                [AttributeNames.MemoryUsagePercent] = Convert.ToString(MemoryUsagePercent),
                [AttributeNames.ThermalZoneInformationZoneTemperature] = Convert.ToString(ThermalZoneInformationZoneTemperature)
            };
            // One name and one usage entry per GPU, with the index appended to the prefix. For
            // example, two GPUs produce keys ending in 0 and 1 for both prefixes.
            for (int i = 0; i < GPUPerfInfos.Count; i++)
            {
                dict[$"{AttributeNames.GpuNamePrefix}{i}"] = GPUPerfInfos[i].Name;
                dict[$"{AttributeNames.GpuUsagePrefix}{i}"] = Convert.ToString(GPUPerfInfos[i].Usage);
            }
            // The battery values are totals across all entries. For example, charge rates of 1.5
            // and 2.0 give 3.5; with no batteries, all three totals stay at zero.
            float total_charge_rate = 0.0f;
            float total_discharge_rate = 0.0f;
            ulong total_remaining_capacity = 0;
            foreach (var info in BatteryPerfInfos)
            {
                total_charge_rate += info.ChargeRate;
                total_discharge_rate += info.DischargeRate;
                total_remaining_capacity += info.RemainingCapacity;
            }
            dict[$"{AttributeNames.BatteryStatusChargeRate}"] = Convert.ToString(total_charge_rate);
            dict[$"{AttributeNames.BatteryStatusDischargeRate}"] = Convert.ToString(total_discharge_rate);
            dict[$"{AttributeNames.BatteryStatusRemainingCapacity}"] = Convert.ToString(total_remaining_capacity);

            return dict;
        }
    }
}
