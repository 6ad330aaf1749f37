/*
 * Marshalled shapes for native user, process and app-change events, plus the managed ServiceEvent
 * built from native service data. The user and process structs keep strings as pointers read on
 * demand, and unlike the network wrappers their getters pass a zero pointer through as null. The
 * app-change struct instead carries fixed-size inline text buffers. ServiceEvent copies its native
 * source once in FromNative, then derives an event name and a string dictionary from the numeric
 * Type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Fenrerix.Common.Targets;

namespace Fenrerix.MacOS.NativeWrappers
{
    /// <summary>
    /// The bools are marshalled as single bytes (U1) rather than the 4-byte default for bool, which
    /// fixes the offset of the Username pointer after them.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct UserEventData
    {
        [MarshalAs(UnmanagedType.U4)]
        public int EventType;
        [MarshalAs(UnmanagedType.U4)]
        public int Uid;
        [MarshalAs(UnmanagedType.U4)]
        public int Sid;
        [MarshalAs(UnmanagedType.U1)]
        public bool IsFromLoginWindow;
        [MarshalAs(UnmanagedType.U1)]
        public bool IsAlreadyLogon;
        public nint Username;



        /// <summary>
        /// Returns null when Username is a zero pointer; there is no empty-string fallback here.
        /// </summary>
        public string GetUsername()
        {
            return Marshal.PtrToStringAnsi(Username);
        }
    }

    /// <summary>
    /// Marked unsafe because GetArgs dereferences the native argument array directly.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ProcessEventData
    {
        [MarshalAs(UnmanagedType.U4)]
        public int EventType;
        [MarshalAs(UnmanagedType.U4)]
        public int ProcessType;
        [MarshalAs(UnmanagedType.U4)]
        public int Pid;
        [MarshalAs(UnmanagedType.U4)]
        public int ParentId;
        [MarshalAs(UnmanagedType.U4)]
        public int Uid;
        [MarshalAs(UnmanagedType.U4)]
        public int Ruid;
        [MarshalAs(UnmanagedType.U4)]
        public int Sid;
        [MarshalAs(UnmanagedType.U4)]
        public int ExitCode;
        public nint Path;
        /// <summary>
        /// Number of entries in the pointer array at Args; GetArgs reads exactly this many.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public int NArgs;
        public nint Args;
        public nint UserName;
        public nint Publisher;
        public nint Version;

        public string GetPath()
        {
            return Marshal.PtrToStringAnsi(Path);
        }

        /// <summary>
        /// Reads Args as an array of NArgs string pointers. Adding i to the base pointer advances
        /// by whole pointers whatever the element type, and each string is decoded with the
        /// platform default character set. Args must point to at least NArgs valid pointers; when
        /// NArgs is 0 an empty array is returned without touching Args.
        /// </summary>
        public string[] GetArgs()
        {
            if (NArgs == 0)
            {
                return Array.Empty<string>();
            }

            var argList = new string[NArgs];
            for (int i=0; i < NArgs; i++)
            {
                var argPointers = (char**)Args.ToPointer();
                var ptr = *(argPointers+i);
                var arg = new IntPtr(ptr);
                argList[i] = Marshal.PtrToStringAuto(arg);
            }

            return argList;
        }

        public string GetUserName()
        {
            return Marshal.PtrToStringAnsi(UserName);
        }
        
        public string GetPublisher()
        {
            return Marshal.PtrToStringAnsi(Publisher);
        }

        public string GetVersion()
        {
            return Marshal.PtrToStringAnsi(Version);
        }


    }

    /// <summary>
    /// Unlike the other structs, text is stored inline in fixed-size ANSI buffers of 1024 or 256
    /// characters, which the marshaller turns into strings ending at the first null character; the
    /// getters return that text.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct AppChangeEventData
    {
        [MarshalAs(UnmanagedType.U4)]
        public int Method;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        readonly string _path;        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        readonly string _name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        readonly string _version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        readonly string _shortVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        readonly string _copyRight;
     
        
        public string GetPath()
        {
            return new string(_path);
        }
        
        public string GetName()
        {
            return new string(_name);
        }

        public string GetVersion()
        {
            return new string(_version);
        }

        public string GetShortVersion()
        {
            return new string(_shortVersion);
        }
        
        public string GetCopyRight()
        {
            return new string(_copyRight);
        }
    }    

    /// <summary>
    /// Service lifecycle event with event type "services" and a fixed status of "complete".
    /// </summary>
    public class ServiceEvent : IIntelligenceEvent
    {
        public string EventType => "services";

        public string EventStatus => "complete";

        public int Type { get; set; }

        public ulong TriggerTime { get; set; }

        /// <summary>
        /// These string properties have no initializer, so they stay null until set, and
        /// DataDictionary then stores null values.
        /// </summary>
        public string ImageName { get; set; }

        public string ServiceName { get; set; }

        public int Pid { get; set; }

        public string UserName { get; set; }

        /// <summary>
        /// Copies every value out of the native record in one step.
        /// </summary>
        public static ServiceEvent FromNative(ServiceEventData native)
        {
            return new ServiceEvent
            {
                ServiceName = native.GetServiceName(),
                ImageName = native.GetImageName(),
                UserName = native.GetUserName(),
                TriggerTime = native.Timestamp,
                Type = native.EventType,
                Pid = native.Pid
            };
        }

        /// <summary>
        /// Maps Type 0 to 3 to installed, removed, started and ended; any other value returns an
        /// empty string.
        /// </summary>
        public string GetEventName()
        {
            var retVal = string.Empty;
            
            switch (Type)
            {
                case 0:
                    retVal = "Service Installed";
                    break;
                case 1:
                    retVal = "Service Removed";
                    break;
                case 2:
                    retVal = "Service Started";
                    break;
                case 3:
                    retVal = "Service Ended";
                    break;
            }
            
            return retVal;
        }

        /// <summary>
        /// Always writes seven entries, with TriggerTime converted to its decimal string unchanged.
        /// </summary>
        public Dictionary<string, string> DataDictionary()
        {
            var data = new Dictionary<string, string>
            {
                ["event_name"] = GetEventName(),
                ["event_type"] = EventType,
                ["event_status"] = EventStatus,
                ["image_name"] = ImageName,
                ["service_name"] = ServiceName,
                ["user"] = UserName,
                ["trigger_time"] = Convert.ToString(TriggerTime),
            };
          
            // Only started (2) and ended (3) events, and any Type above 3, carry a process id;
            // install and remove events and negative Types get none.
            if (Type > 1)
            {
                data["process_id"] = Convert.ToString(Pid);
            }
            
            return data;
        }
        
        /// <summary>
        /// JSON-shaped text for logging; only the EventType and EventName values are written inside
        /// quotes.
        /// </summary>
        public override string ToString()
        {
            return "{ \"EventType\" : \"" + EventType +"\", " +
                   "\"EventName\" : \"" + GetEventName() + "\", " +
                   "\"ServiceName\" : " + ServiceName + ", " +
                   "\"ImageName\" : " + ImageName + " }";
        }
    }
}
