/*
 * Converts a native resource-usage snapshot into managed events: one device-wide consumer and a
 * bounded list of per-app consumers. ResourceConsumerEventData holds the device totals, an inline
 * array of app entries, and a count of how many to read. FromNative copies the device figures,
 * then the first count app entries, stamping each with the snapshot time. ToString joins
 * everything into one JSON-shaped string.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;

namespace Fenrerix.MacOS.NativeWrappers
{
    /// <summary>
    /// Sequential layout matching the native snapshot. The app list is an inline array of exactly
    /// MaxAppResourceConsumerCount elements, and FromNative reads only the first
    /// AppResourceConsumerCount of them.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public struct ResourceConsumerEventData
    {
        public ulong TimeStamp;
        public DeviceResourceConsumerData DeviceResourceConsumer;
        [MarshalAs(UnmanagedType.U4)]
        public uint AppResourceConsumerCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxAppResourceConsumerCount)]
        public AppResourceConsumerData[] AppResourceConsumerList;

        /// <summary>
        /// A const is not an instance field, so it takes no space in the layout, but it sets the
        /// marshalled array size and must match the native struct.
        /// </summary>
        public const int MaxAppResourceConsumerCount = 16;
    }

    public class ResourceConsumerEvent
    {
        public List<AppResourceConsumerEvent> AppConsumerEvents { get; set; }
        public DeviceResourceConsumerEvent DeviceConsumerEvent { get; set; }

        public static ResourceConsumerEvent FromNative(ResourceConsumerEventData native)
        {
            var deviceConsumer = new DeviceResourceConsumerEvent
            {
                Timestamp = native.TimeStamp,
                CpuUsagePercent = native.DeviceResourceConsumer.CpuUsagePercent,
                MemoryUsagePercent = native.DeviceResourceConsumer.MemoryUsagePercent,
                DiskIOBytesPerSec = native.DeviceResourceConsumer.DiskIOBytesPerSec,
                NetworkInterfaceBytesPerSec = native.DeviceResourceConsumer.NetworkInterfaceBytesPerSec,
                GpuName0 = native.DeviceResourceConsumer.GetGpuName0(),
                GpuUsagePercent0 = native.DeviceResourceConsumer.GpuUsagePercent0,
                GpuName1 = native.DeviceResourceConsumer.GetGpuName1(),
                GpuUsagePercent1 = native.DeviceResourceConsumer.GpuUsagePercent1,
                GpuName2 = native.DeviceResourceConsumer.GetGpuName2(),
                GpuUsagePercent2 = native.DeviceResourceConsumer.GpuUsagePercent2
            };

            var appConsumers = new List<AppResourceConsumerEvent>();
            
            // The count comes from native data and indexes the fixed array directly, so it must
            // not exceed MaxAppResourceConsumerCount; a count of 0 gives an empty list.
            for (var i = 0; i < native.AppResourceConsumerCount; i++)
            {
                // Every app entry reuses the single snapshot timestamp, and its strings come from
                // the native entry's getters.
                var appConsumer = new AppResourceConsumerEvent
                {
                    Timestamp = native.TimeStamp,
                    ProcessCount = native.AppResourceConsumerList[i].ProcessCount,
                    CpuUsagePercent = native.AppResourceConsumerList[i].CpuUsagePercent,
                    MemoryUsagePercent = native.AppResourceConsumerList[i].MemoryUsagePercent,
                    GpuUsagePercent0 = native.AppResourceConsumerList[i].GpuUsagePercent0,
                    GpuUsagePercent1 = native.AppResourceConsumerList[i].GpuUsagePercent1,
                    GpuUsagePercent2 = native.AppResourceConsumerList[i].GpuUsagePercent2,
                    DiskIOBytesPerSec = native.AppResourceConsumerList[i].DiskIOBytesPerSec,
                    NetworkInterfaceBytesPerSec = native.AppResourceConsumerList[i].NetworkInterfaceBytesPerSec,
                    User = native.AppResourceConsumerList[i].GetUser(),
                    PackageName = native.AppResourceConsumerList[i].GetPackageName(),
                    ProcessName = native.AppResourceConsumerList[i].GetProcessName(),
                };
                appConsumers.Add(appConsumer);
            }

            return new ResourceConsumerEvent
            {
                DeviceConsumerEvent = deviceConsumer,
                AppConsumerEvents = appConsumers
            };
        }

        /// <summary>
        /// AppConsumerEvents must be set, as FromNative does, before this runs. An empty list
        /// prints "NA". Otherwise each entry is appended with ", " and the trailing separator is
        /// trimmed: entries A and B give "A, B, " and then "A, B". TrimEnd also strips any commas
        /// or spaces that end the last entry's own text.
        /// </summary>
        public override string ToString()
        {
            var appList = AppConsumerEvents.Count > 0 ? string.Empty : "\"NA\"";
            var charsToTrim = new[] {',', ' '};
            appList = AppConsumerEvents.Aggregate(appList, (current, appConsumer) => current + (appConsumer + ", "));
            appList = appList.TrimEnd(charsToTrim);

            return "{\"EventType\" : \"resource_consumption\", " +
                   "\"EventName\" : \"resource_consumer_composite\", " +
                   "\"DeviceConsumerEvent\" : \"" + DeviceConsumerEvent + "\", " +
                   $"\"AppConsumerEventsCount\" : \"{AppConsumerEvents.Count}\", " +
                   "\"AppConsumerEvents\" : \"" + appList +  "\" }";
        }
    }    
}
