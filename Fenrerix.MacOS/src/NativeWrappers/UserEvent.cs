/*
 * Converts a native user, session or power event into a managed record and maps it to the strings
 * used for output. FromNative casts the native type code to UserEventsDefs and copies the user
 * fields. GetEventName, GetEventType and GetLogName each switch on that type to give a display
 * name, a category and a log name. Each returns an empty string for a type it does not list.
 * DataDictionary combines the first two with fields that depend on the category.
 */
using Fenrerix.Common.Targets;
using System.Diagnostics.CodeAnalysis;
using System;
using System.Collections.Generic;

namespace Fenrerix.MacOS.NativeWrappers
{
    [ExcludeFromCodeCoverage]
    public class UserEvent : IIntelligenceEvent
    {
        public UserEvent()
        {
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public long Timestamp { get; set; }

        /// <summary>
        /// Which of the switch cases below apply depends on this value.
        /// </summary>
        public UserEventsDefs EventType { get; set; }

        public int Uid { get; set; }

        public int Sid { get; set; }

        public string Username { get; set; }

        public bool IsFromLoginWindow { get; set; }

        public bool IsAlreadyLogon { get; set; }

        /// <summary>
        /// The integer type code is cast straight to the enum, so a code with no matching member is
        /// kept as is and maps to empty strings later.
        /// </summary>
        public static UserEvent FromNative(UserEventData native)
        {
            return new UserEvent()
            {
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                EventType = (UserEventsDefs)native.EventType,
                Uid = native.Uid,
                Sid = native.Sid,
                Username = native.GetUsername(),
                IsFromLoginWindow = native.IsFromLoginWindow,
                IsAlreadyLogon = native.IsAlreadyLogon
            };
        }

        /// <summary>
        /// Unlisted enum values leave the initial empty string in place.
        /// </summary>
        public string GetEventName()
        {
            string eventName = string.Empty;
            switch (EventType)
            {
                case UserEventsDefs.UE_BOOT:
                    eventName = "Boot";
                    break;
                case UserEventsDefs.UE_SHUTDOWN:
                    eventName = "Shutdown";
                    break;
                case UserEventsDefs.UE_LOCK:
                    eventName = "Lock";
                    break;
                case UserEventsDefs.UE_UNLOCK:
                    eventName = "Unlock";
                    break;
                case UserEventsDefs.UE_LOGON:
                // A failed logon shares the "Logon" name; DataDictionary tells the two apart
                // through the "result" entry.
                case UserEventsDefs.UE_LOGON_FAILED:
                    eventName = "Logon";
                    break;
                case UserEventsDefs.UE_LOGOUT:
                    eventName = "Logout";
                    break;
                case UserEventsDefs.UE_SCREEN_SAVER_OFF:
                    eventName = "Screen Saver Off";
                    break;
                case UserEventsDefs.UE_SCREEN_SAVER_ON:
                    eventName = "Screen Saver On";
                    break;
                case UserEventsDefs.UE_SLEEP:
                    eventName = "Sleep";
                    break;
                case UserEventsDefs.UE_WAKE:
                    eventName = "Wake";
                    break;
            }
            return eventName;
        }

        /// <summary>
        /// Groups the events into three categories: boot and shutdown are "devices", logon, logout,
        /// lock and unlock are "user_actions", and sleep, wake and screen saver are "display".
        /// </summary>
        public string GetEventType()
        {
            string eventType = string.Empty;
            switch (EventType)
            {
                case UserEventsDefs.UE_BOOT:
                case UserEventsDefs.UE_SHUTDOWN:
                    eventType = "devices";
                    break;
                case UserEventsDefs.UE_LOGON:
                case UserEventsDefs.UE_LOGOUT:
                case UserEventsDefs.UE_LOGON_FAILED:
                case UserEventsDefs.UE_LOCK:
                case UserEventsDefs.UE_UNLOCK:
                    eventType = "user_actions";
                    break;
                case UserEventsDefs.UE_SLEEP:
                case UserEventsDefs.UE_WAKE:
                case UserEventsDefs.UE_SCREEN_SAVER_ON:
                case UserEventsDefs.UE_SCREEN_SAVER_OFF:
                    eventType = "display";
                    break;
            }
            return eventType;
        }

        /// <summary>
        /// Each log name covers a pair of opposite events, except boot and shutdown, which have one
        /// log name each.
        /// </summary>
        public string GetLogName()
        {
            string logName = string.Empty;
            switch (EventType)
            {
                case UserEventsDefs.UE_LOGON:
                case UserEventsDefs.UE_LOGOUT:
                case UserEventsDefs.UE_LOGON_FAILED:
                    logName = "macos_logon_logout";
                    break;
                case UserEventsDefs.UE_LOCK:
                case UserEventsDefs.UE_UNLOCK:
                    logName = "macos_lock_unlock";
                    break;
                case UserEventsDefs.UE_SLEEP:
                case UserEventsDefs.UE_WAKE:
                    logName = "macos_sleep_wake";
                    break;
                case UserEventsDefs.UE_SCREEN_SAVER_ON:
                case UserEventsDefs.UE_SCREEN_SAVER_OFF:
                    logName = "macos_screen_on_off";
                    break;
                case UserEventsDefs.UE_BOOT:
                    logName = "macos_boot";
                    break;
                case UserEventsDefs.UE_SHUTDOWN:
                    logName = "macos_shutdown";
                    break;
            }
            return logName;
        }

        public Dictionary<string, string> DataDictionary()
        {
            Dictionary<string, string> dict = new()
            {
                ["event_name"] = GetEventName(),
                ["event_type"] = GetEventType(),
                ["event_status"] = "complete"
            };
            // Device events get an end time and a success result, and every other category gets
            // the user and a trigger time. An unmapped type has an empty category, so it takes the
            // else branch. For example, UE_BOOT gives event_type "devices", end_time and result
            // "success".
            if (dict["event_type"] == "devices")
            {
                dict["end_time"] = Convert.ToString(Timestamp);
                dict["result"] = "success";
            }
            else
            {
                dict["user"] = Username;
                dict["trigger_time"] = Convert.ToString(Timestamp);
            }
            // Runs after the category branch. For example, UE_LOGON_FAILED gives event_name
            // "Logon", event_type "user_actions", the user, trigger_time and result "failed".
            if (dict["event_name"] == "Logon")
            {
                dict["result"] = EventType == UserEventsDefs.UE_LOGON_FAILED ? "failed" : "success";
            }
            return dict;
        }

        public override string ToString()
        {
            // The EventName key shows the enum member name, not the GetEventName text, and the
            // doubled braces produce literal braces.
            return $"{{ \"EventName\" : \"{EventType}\", \"UserName\" : \"{Username}\", \"Uid\" : {Uid}, \"Timestamp\" : {Timestamp} }}";
        }
    }
}
