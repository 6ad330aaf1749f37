using System.Diagnostics.CodeAnalysis;
using Fenrerix.Common.Targets;

namespace Fenrerix.MacOS.NativeWrappers
{
    /// <summary>
    /// An installed OS update, reported as an "os_updates" record.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class SystemUpdateEvent : IIntelligenceEvent
    {
        public string EventType => "os_updates";
        public string EventName => "System Update";
        public string EventStatus => "complete";

        public ulong InstallTime { get; set; }
        public string? Name { get; set; }
        public string? Version { get; set; }

        public static SystemUpdateEvent FromNative(SystemUpdateEventData native)
        {
            return new SystemUpdateEvent { InstallTime = native.GetInstallTime(), Name = native.GetName(),
                Version = native.GetVersion() };
        }

        public override string ToString()
        {
            return $"{{ \"EventType\" : \"{EventType}\", \"EventName\" : \"{EventName}\", " +
                   $"\"Name\" : {Name}, \"Version\" : {Version}, \"InstallTime\" : {InstallTime} }}";
        }

        /// <summary>
        /// An install time of zero means unknown, so trigger_time is left out and the record is stamped when routed.
        /// </summary>
        public Dictionary<string, string> DataDictionary()
        {
            var result = new Dictionary<string, string>
            {
                ["event_name"] = EventName,
                ["event_type"] = EventType,
                ["event_status"] = EventStatus,
                ["update_name"] = Name,
                ["version"] = Version,
            };
            if (InstallTime > 0)
                result["trigger_time"] = Convert.ToString(InstallTime);
            return result;
        }
    }
}
