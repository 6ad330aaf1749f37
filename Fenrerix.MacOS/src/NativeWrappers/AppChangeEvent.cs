/*
 * Represents an application install, uninstall or update as an intelligence event, copied from
 * native AppChangeEventData by FromNative. DataDictionary flattens it into string pairs, turning
 * the numeric Method into a label, and ToString gives a log-oriented rendering.
 */
using System.Diagnostics.CodeAnalysis;
using Fenrerix.Common.Targets;

namespace Fenrerix.MacOS.NativeWrappers
{
    [ExcludeFromCodeCoverage(Justification = "trivially tested via deeper functional checks")]
    public class AppChangeEvent : IIntelligenceEvent
    {
        public AppChangeEvent() {
            // The capture time is stamped in Unix milliseconds; it records when this object was
            // created, not when the change happened on disk.
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public long Timestamp { get; set; }
        public string EventType { get => "apps"; }
        public string EventName { get => "Application Change"; }
        public string EventStatus { get => "complete"; }

        public string AppPath { get; set; }
        public string AppProductName { get; set; }
        public string CopyRight { get; set; }
        public int Method { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Calls each native getter once and re-stamps Timestamp with the current time.
        /// </summary>
        public static AppChangeEvent FromNative(AppChangeEventData native)
        {
            return new AppChangeEvent()
            {
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Method = native.Method,
                AppProductName = native.GetName(),
                AppPath = native.GetPath(),
                CopyRight = native.GetCopyRight(),
                Version = native.GetShortVersion()
            };
        }

        /// <summary>
        /// Only 0, 1 and 2 have labels. Any other value, for example 3, yields an empty string, and
        /// that empty string still appears under "method".
        /// </summary>
        public string GetMethodString()
        {
            string method = string.Empty;

            switch (Method)
            {
                case 0:
                    method = "Installation";
                    break;
                case 1:
                    method = "Uninstall";
                    break;
                case 2:
                    method = "UpdateInstall";
                    break;
                default:
                    break;
            }

            return method;
        }

        /// <summary>
        /// Only EventType and EventName are quoted. The other values are inserted without quotes or
        /// escaping, so the output is meant for reading in logs.
        /// </summary>
        public override string ToString()
        {
            return $"{{ \"EventType\" : \"{EventType}\", " +
                $"\"EventName\" : \"{EventName}\", " +
                $"\"AppName\" : {AppProductName}, " +
                $"\"AppPath\" : {AppPath}, " +
                $"\"AppVendor\" : {CopyRight}, " +
                $"\"Version\" : {Version} }}";
        }

        /// <summary>
        /// trigger_time is Timestamp written as a decimal count of milliseconds. Every key is
        /// always present.
        /// </summary>
        public Dictionary<string, string> DataDictionary()
        {
            return new Dictionary<string, string>()
            {
                ["event_name"] = EventName,
                ["event_type"] = EventType,
                ["event_status"] = EventStatus,
                ["method"] = GetMethodString(),
                ["publisher"] = CopyRight,
                ["trigger_time"] = Convert.ToString(Timestamp),
                ["application"] = AppProductName,
                ["version"] = Version,
                ["app_path"]  = AppPath,
            };
        }
    }
}
