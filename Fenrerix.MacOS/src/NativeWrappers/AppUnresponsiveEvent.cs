/*
 * Wraps one application-unresponsive record from native data into a managed event with fixed
 * "apps" type, "Application Unresponsive" name and "complete" status. FromNative copies the pid,
 * user, app details and duration out of the native record. ToString and DataDictionary render
 * those stored values, the first as a readable text line and the second as a string-keyed payload
 * that also carries process_id and user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Fenrerix.Common.Targets;

namespace Fenrerix.MacOS.NativeWrappers
{
    [ExcludeFromCodeCoverage]
    public class AppUnresponsiveEvent : IIntelligenceEvent
    {
        public string EventType => "apps";
        public string EventName => "Application Unresponsive";
        public string EventStatus => "complete";
        
        // Represents object fields
        public int Pid { get; set; }
        public string? Application { get; set; }
        public string? AppPath { get; set; }
        public string? User { get; set; }
        public string? AppVersion { get; set; }
        public string? AppPublisher { get; set; }
        public ulong AppUnresponsiveDuration { get; set; }

        /// <summary>
        /// Calls each native getter once, in initializer order, and keeps only the copied values in
        /// the new instance.
        /// </summary>
        public static AppUnresponsiveEvent FromNative(AppUnresponsiveEventData native)
        {
            return new AppUnresponsiveEvent { Pid = native.GetPid(),  Application = native.GetApplication(), 
                AppPath =  native.GetAppPath(), User = native.GetUser(), AppVersion = native.GetVersion(), 
                AppPublisher = native.GetPublisher(), AppUnresponsiveDuration = native.GetDuration() };
        }

        /// <summary>
        /// Pid and duration are written unquoted as numbers, e.g. a Pid of 4321 appears as "Pid" :
        /// 4321.
        /// </summary>
        public override string ToString() {
            return $"{{ \"EventType\" : \"{this.EventType}\", " +
                   $"\"EventName\" : \"{this.EventName}\", " +
                   $"\"Pid\" : {this.Pid}," +
                   $"\"AppName\" : {this.Application}, " +
                   $"\"AppPath\" : {this.AppPath}, " +
                   $"\"User\" : {this.User}, " +
                   $"\"AppVendor\" : {this.AppPublisher}, " +
                   $"\"AppVersion\" : {this.AppVersion}, " +
                   $"\"UnresponsiveDuration\" : {this.AppUnresponsiveDuration} }}";
        }

        /// <summary>
        /// Pid and duration are converted to decimal text, e.g. 4321 becomes "4321". The string
        /// fields go in as they are and may be null values.
        /// </summary>
        public Dictionary<string, string> DataDictionary() => new Dictionary<string, string>
        {
            ["event_name"] = EventName,
            ["event_type"] = EventType,
            ["event_status"] = EventStatus,
            ["publisher"] = AppPublisher,
            ["version"] = AppVersion,
            ["application"] = Application,
            ["app_path"] = AppPath,
            ["process_id"] = Convert.ToString(Pid),
            ["duration_millis"] = Convert.ToString(AppUnresponsiveDuration),
            ["user"] = User,
        };
    }
}
