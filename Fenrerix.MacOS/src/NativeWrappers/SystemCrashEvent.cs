using System.Diagnostics.CodeAnalysis;
using Fenrerix.Common.Targets;

namespace Fenrerix.MacOS.NativeWrappers
{
    /// <summary>
    /// A kernel panic or system crash, reported as a "devices" record with its stack trace.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class SystemCrashEvent : IIntelligenceEvent
    {
        public string EventType => "devices";
        public string EventName => "System Crash";
        public string EventStatus => "complete";

        public ulong CrashTime { get; set; }
        public string? ProcessName { get; set; }
        public string? StackTrace { get; set; }

        public static SystemCrashEvent FromNative(SystemCrashEventData native)
        {
            return new SystemCrashEvent { CrashTime = native.GetCrashTime(), ProcessName = native.GetProcessName(),
                StackTrace = native.GetStackTrace() };
        }

        public override string ToString()
        {
            return $"{{ \"EventType\" : \"{EventType}\", \"EventName\" : \"{EventName}\", " +
                   $"\"ProcessName\" : {ProcessName}, \"CrashTime\" : {CrashTime} }}";
        }

        /// <summary>
        /// A crash time of zero means unknown, so trigger_time is left out and the record is stamped when routed.
        /// </summary>
        public Dictionary<string, string> DataDictionary()
        {
            var result = new Dictionary<string, string>
            {
                ["event_name"] = EventName,
                ["event_type"] = EventType,
                ["event_status"] = EventStatus,
                ["process_name"] = ProcessName,
                ["stack_trace"] = StackTrace,
            };
            if (CrashTime > 0)
                result["trigger_time"] = Convert.ToString(CrashTime);
            return result;
        }
    }
}
