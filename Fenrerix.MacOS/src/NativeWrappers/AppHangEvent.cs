/*
 * Wraps one application-hang record read from native data into a managed event with fixed "apps"
 * type, "Application Hang" name and "complete" status. FromNative copies each native getter's
 * result into the settable properties. ToString and DataDictionary then render those same stored
 * values, the first as a readable text line and the second as a string-keyed payload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Fenrerix.Common.Targets;

namespace Fenrerix.MacOS.NativeWrappers
{
    [ExcludeFromCodeCoverage]
    public class AppHangEvent : IIntelligenceEvent
    {
        public string EventType => "apps";
        public string EventName => "Application Hang";
        public string EventStatus => "complete";
        
        // Represents object fields
        public string? Application { get; set; }
        public string? AppPath { get; set; }
        public string? AppVersion { get; set; }
        public string? AppPublisher { get; set; }
        public ulong AppHangDuration { get; set; }

        /// <summary>
        /// Calls each getter on the native record once, in initializer order, and returns a new
        /// instance that holds only the copied values.
        /// </summary>
        public static AppHangEvent FromNative(AppHangEventData native)
        {
            return new AppHangEvent { Application = native.GetApplication(), 
                AppPath =  native.GetAppPath(), AppVersion = native.GetVersion(), 
                AppPublisher = native.GetPublisher(), AppHangDuration = native.GetDuration() };
        }

        /// <summary>
        /// The doubled braces in the interpolated strings emit literal braces, so the text opens
        /// with a brace followed by "EventType" : "apps".
        /// </summary>
        public override string ToString() {
            return $"{{ \"EventType\" : \"{this.EventType}\", " +
                   $"\"EventName\" : \"{this.EventName}\", " +
                   $"\"AppName\" : {this.Application}, " +
                   $"\"AppPath\" : {this.AppPath}, " +
                   $"\"AppVendor\" : {this.AppPublisher}, " +
                   $"\"AppVersion\" : {this.AppVersion}, " +
                   $"\"HangDuration\" : {this.AppHangDuration} }}";
        }

        /// <summary>
        /// Builds a new dictionary on every call; string properties go in as they are and may be
        /// null values, while the ulong duration becomes decimal text, e.g. 2500 becomes "2500".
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
            ["duration_millis"] = Convert.ToString(AppHangDuration),
        };
    }
}
