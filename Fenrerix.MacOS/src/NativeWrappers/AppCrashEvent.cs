/*
 * Describes an application crash as an intelligence event: the crashing app, the module involved,
 * the user and the crash time. FromNative copies these from native AppCrashEventData.
 * DataDictionary flattens them into string pairs, adding the timestamp keys only when they are
 * nonzero. ToString gives a log-oriented rendering.
 */
using System.Diagnostics.CodeAnalysis;
using Fenrerix.Common.Targets;

namespace Fenrerix.MacOS.NativeWrappers
{
    [ExcludeFromCodeCoverage(Justification = "trivially tested via deeper functional checks")]
    public class AppCrashEvent : IIntelligenceEvent
    {
        /// <summary>
        /// Shares the "apps" type with AppChangeEvent; EventName is what distinguishes a crash from
        /// a change.
        /// </summary>
        public string EventType { get => "apps"; }
        public string EventName { get => "Application Crash"; }
        public string EventStatus { get => "complete"; }

        public string Application { get; set; }
        public string AppPath { get; set; }
        public string AppVersion { get; set; }
        public string AppPublisher { get; set; }
        /// <summary>
        /// A value of 0 is treated as unknown; DataDictionary then leaves out its key.
        /// </summary>
        public ulong AppTimestamp { get; set; }

        /// <summary>
        /// Unlike AppChangeEvent, nothing stamps a creation time. trigger_time comes only from this
        /// value as reported by the native side.
        /// </summary>
        public ulong CrashTime { get; set; }
        public string User { get; set; }

        public string Module { get; set; }
        public string ModulePath { get; set; }
        public string ModuleVersion { get; set; }
        public ulong ModuleTimestamp { get; set; }

        /// <summary>
        /// Calls each native getter exactly once and stores the results without conversion.
        /// </summary>
        public static AppCrashEvent FromNative(AppCrashEventData native)
        {
            return new AppCrashEvent()
            {
                Application = native.GetApplication(),
                AppPath = native.GetAppPath(),
                AppVersion = native.GetAppVersion(),
                AppPublisher = native.GetAppPublisher(),
                AppTimestamp = native.GetAppTimestamp(),
                CrashTime = native.GetCrashTime(),
                User = native.GetUser(),
                Module = native.GetModule(),
                ModulePath = native.GetModulePath(),
                ModuleVersion = native.GetModuleVersion(),
                ModuleTimestamp = native.GetModuleTimestamp()
            };
        }

        /// <summary>
        /// Only EventType and EventName are quoted; the other values, including the numeric
        /// timestamps, are inserted raw.
        /// </summary>
        public override string ToString()
        {
            return $"{{ \"EventType\" : \"{EventType}\", " +
                $"\"EventName\" : \"{EventName}\", " +
                $"\"AppName\" : {Application}, " +
                $"\"AppPath\" : {AppPath}, " +
                $"\"AppVendor\" : {AppPublisher}, " +
                $"\"AppVersion\" : {AppVersion}, " +
                $"\"AppTimestamp\" : {AppTimestamp}, " +
                $"\"CrashTime\" : {CrashTime}, " +
                $"\"User\" : {User}, " +
                $"\"Module\" : {Module}, " +
                $"\"ModulePath\" : {ModulePath}, " +
                $"\"ModuleVersion\" : {ModuleVersion}, " +
                $"\"ModuleTimestamp\" : {ModuleTimestamp} }}";
        }

        public Dictionary<string, string> DataDictionary()
        {
            Dictionary<string, string> result = new Dictionary<string, string>()
            {
                ["event_name"] = EventName,
                ["event_type"] = EventType,
                ["event_status"] = EventStatus,
                ["publisher"] = AppPublisher,
                ["version"] = AppVersion,
                ["application"] = Application,
                ["app_path"] = AppPath,
                ["user"] = User,
                ["module"] = Module,
                ["module_path"] = ModulePath,
                ["module_version"] = ModuleVersion,
            };

            // Zero means absent. For example, with CrashTime 0 there is no trigger_time key at
            // all, so consumers must handle a missing key rather than a "0".
            if (AppTimestamp > 0)
                result["app_timestamp"] = Convert.ToString(AppTimestamp);
            if (ModuleTimestamp > 0)
                result["module_timestamp"] = Convert.ToString(ModuleTimestamp);
            if (CrashTime > 0)
                result["trigger_time"] = Convert.ToString(CrashTime);

            return result;
        }
    }
}
