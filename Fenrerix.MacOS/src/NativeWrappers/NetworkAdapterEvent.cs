/*
 * Copies layer-2 network data from native structs into managed event objects. The sequential
 * structs mirror native memory: each nint field points to a null-terminated ANSI string that a
 * getter reads on demand, and integer flags become bools by comparison with zero.
 * NetworkAdapterEvent.FromNative copies a NetworkAdapterData into an adapter-inventory event.
 * NetworkEvent.FromNative flattens the nested blocks of a NetEventL2Data into one object. Each
 * event then exposes its data as a string dictionary, where NetworkEvent picks keys by its numeric
 * Type and adapter kind, and as JSON-shaped text from ToString.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Fenrerix.Common.Targets;
using Fenrerix.Common.Targets.Intelligence;

namespace Fenrerix.MacOS.NativeWrappers
{
    /// <summary>
    /// Mirrors a native adapter record field by field in declaration order, so adding, removing or
    /// reordering any field shifts every later offset and breaks the match with the native side.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NetworkAdapterData
    {        
        /// <summary>
        /// Each nint holds the address of a null-terminated ANSI string; the getters read it into a
        /// new managed string on every call, so the pointer must still be valid whenever a getter
        /// runs.
        /// </summary>
        readonly nint _nicDescription;
        readonly nint _nicManufacturer;
        readonly nint _nicModel;
        readonly nint _nicType;
        readonly nint _driverName;
        readonly nint _driverProvider;
        readonly nint _driverVersion;
        /// <summary>
        /// The dates are kept as raw 64-bit values and returned unchanged; no conversion to a date
        /// type happens in this struct.
        /// </summary>
        [MarshalAs(UnmanagedType.U8)]
        private ulong _driverPublishedDate;
        [MarshalAs(UnmanagedType.U8)]
        private ulong _driverInstallDate;
        /// <summary>
        /// Declared as int but marshalled as an unsigned 4-byte value; it is only ever tested
        /// against zero.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        int _driverProblem;
        readonly nint _driverProblemDescription;
        readonly nint _physicalAddress;

        /// <summary>
        /// A zero pointer makes PtrToStringAnsi return null, which is replaced with an empty
        /// string, so every getter in this struct returns a non-null string.
        /// </summary>
        public string GetNicDescription()
        {
            return Marshal.PtrToStringAnsi(_nicDescription) ?? string.Empty;
        }

        /// <summary>
        /// Unlike the plain getters, this reports a missing manufacturer as "Unknown": a zero
        /// pointer gives null, that becomes an empty string, and its length of 0 selects the
        /// fallback. An empty native string takes the same path.
        /// </summary>
        public string GetNicManufacturer()
        {
            var value = Marshal.PtrToStringAnsi(_nicManufacturer) ?? string.Empty;

            if (value.Length < 1)
            {
                return "Unknown";
            }

            return value;
        }

        /// <summary>
        /// Same fallback as GetNicManufacturer: a zero pointer or an empty string yields "Unknown".
        /// </summary>
        public string GetNicModel()
        {
            var value = Marshal.PtrToStringAnsi(_nicModel) ?? string.Empty;

            if (value.Length < 1)
            {
                return "Unknown";
            }

            return value;
        }

        public string GetNicType()
        {
            return Marshal.PtrToStringAnsi(_nicType) ?? string.Empty;
        }

        public string GetDriverName()
        {
            return Marshal.PtrToStringAnsi(_driverName) ?? string.Empty;
        }

        public string GetDriverProvider()
        {
            return Marshal.PtrToStringAnsi(_driverProvider) ?? string.Empty;
        }

        public string GetDriverVersion()
        {
            return Marshal.PtrToStringAnsi(_driverVersion) ?? string.Empty;
        }

        public string GetDriverProblemDescription()
        {
            return Marshal.PtrToStringAnsi(_driverProblemDescription) ?? string.Empty;
        }

        public string GetPhysicalAddress()
        {
            return Marshal.PtrToStringAnsi(_physicalAddress) ?? string.Empty;
        }

        public ulong GetDriverPublishedDate()
        {
            return _driverPublishedDate;
        }

        public ulong GetDriverInstallDate()
        {
            return _driverInstallDate;
        }

        /// <summary>
        /// Any nonzero native value counts as a problem, not only 1.
        /// </summary>
        public bool GetDriverProblem()
        {
            return _driverProblem != 0;
        }
    }

    /// <summary>
    /// Adapter identity carried by every layer-2 event; NetworkEvent.FromNative copies all four of
    /// its strings, and each getter maps a zero pointer to an empty string.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NetEventCommonData
    {
        readonly nint _nicDescription;
        readonly nint _l2ConnectionBreadcrumb;
        readonly nint _physicalAddress;
        readonly nint _nicType;

        public string GetNicDescription()
        {
            return Marshal.PtrToStringAnsi(_nicDescription) ?? string.Empty;
        }

        public string GetL2ConnectionBreadcrumb()
        {
            return Marshal.PtrToStringAnsi(_l2ConnectionBreadcrumb) ?? string.Empty;
        }

        public string GetPhysicalAddress()
        {
            return Marshal.PtrToStringAnsi(_physicalAddress) ?? string.Empty;
        }

        public string GetNicType()
        {
            return Marshal.PtrToStringAnsi(_nicType) ?? string.Empty;
        }

    }

    /// <summary>
    /// IP configuration block of a layer-2 event. The four leading ints are flags stored as 4-byte
    /// values and read as true when nonzero. The eight pointers follow them, so the flags must stay
    /// first to keep the native offsets.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NetEventIPData
    {
        [MarshalAs(UnmanagedType.U4)]
        readonly int _ipv4Enabled;
        [MarshalAs(UnmanagedType.U4)]
        readonly int _ipv4DhcpEnabled;
        [MarshalAs(UnmanagedType.U4)]
        readonly int _ipv6Enabled;
        [MarshalAs(UnmanagedType.U4)]
        readonly int _ipv6DhcpEnabled;
        /// <summary>
        /// Each address list arrives as a single string; nothing here splits it into separate
        /// addresses, and NetworkEvent passes it on unchanged.
        /// </summary>
        readonly nint _ipv4Addresses;
        readonly nint _ipv4DnsServers;
        readonly nint _ipv4Gateways;
        readonly nint _ipv4DhcpServer;
        readonly nint _ipv6Addresses;
        readonly nint _ipv6DnsServers;
        readonly nint _ipv6Gateways;
        readonly nint _ipv6DhcpServer;

        public bool Ipv4Enabled()
        {
            return _ipv4Enabled != 0;
        }

        public bool Ipv4DhcpEnabled()
        {
            return _ipv4DhcpEnabled != 0;
        }

        public bool Ipv6Enabled()
        {
            return _ipv6Enabled != 0;
        }
        public bool Ipv6DhcpEnabled()
        {
            return _ipv6DhcpEnabled != 0;
        }

        public string Ipv4Addresses()
        {
            return Marshal.PtrToStringAnsi(_ipv4Addresses) ?? string.Empty;
        }

        public string Ipv4Gateways()
        {
            return Marshal.PtrToStringAnsi(_ipv4Gateways) ?? string.Empty;
        }

        public string Ipv4DnsServers()
        {
            return Marshal.PtrToStringAnsi(_ipv4DnsServers) ?? string.Empty;
        }

        public string Ipv4DhcpServer()
        {
            return Marshal.PtrToStringAnsi(_ipv4DhcpServer) ?? string.Empty;
        }

        public string Ipv6Addresses()
        {
            return Marshal.PtrToStringAnsi(_ipv6Addresses) ?? string.Empty;
        }

        public string Ipv6DnsServers()
        {
            return Marshal.PtrToStringAnsi(_ipv6DnsServers) ?? string.Empty;
        }

        public string Ipv6Gateways()
        {
            return Marshal.PtrToStringAnsi(_ipv6Gateways) ?? string.Empty;
        }

        public string Ipv6DhcpServer()
        {
            return Marshal.PtrToStringAnsi(_ipv6DhcpServer) ?? string.Empty;
        }

    }

    /// <summary>
    /// Basic Dot11 connection details. The float frequency and int channel sit between the pointer
    /// fields, so moving them changes the offsets of every pointer after them.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NetEventDot11BasicData
    {
        readonly nint _dot11Mode;
        readonly nint _dot11AvailableModes;
        readonly nint _dot11WifiGeneration;
        /// <summary>
        /// Marshalled as a 4-byte float and returned unchanged by Dot11Frequency.
        /// </summary>
        [MarshalAs(UnmanagedType.R4)]
        readonly float _dot11Frequency;
        [MarshalAs(UnmanagedType.U4)]
        readonly int _dot11Channel;
        readonly nint _dot11Ssid;
        readonly nint _dot11Bssid;
        readonly nint _dot11BssIpv4address;
        readonly nint _dot11BssAvailableModes;
        readonly nint _dot11BssWifiGeneration;

        public string Dot11Mode()
        {
            return Marshal.PtrToStringAnsi(_dot11Mode) ?? string.Empty;
        }

        public string Dot11AvailableModes()
        {
            return Marshal.PtrToStringAnsi(_dot11AvailableModes) ?? string.Empty;
        }

        public string Dot11WifiGeneration()
        {
            return Marshal.PtrToStringAnsi(_dot11WifiGeneration) ?? string.Empty;
        }

        public string Dot11Ssid()
        {
            return Marshal.PtrToStringAnsi(_dot11Ssid) ?? string.Empty;
        }

        public string Dot11Bssid()
        {
            return Marshal.PtrToStringAnsi(_dot11Bssid) ?? string.Empty;
        }

        public string Dot11BssIpv4Address()
        {
            return Marshal.PtrToStringAnsi(_dot11BssIpv4address) ?? string.Empty;
        }

        public string Dot11BssAvailableModes()
        {
            return Marshal.PtrToStringAnsi(_dot11BssAvailableModes) ?? string.Empty;
        }

        public string Dot11BssWifiGeneration()
        {
            return Marshal.PtrToStringAnsi(_dot11BssWifiGeneration) ?? string.Empty;
        }

        public float Dot11Frequency()
        {
            return _dot11Frequency;
        }

        public int Dot11Channel()
        {
            return _dot11Channel;
        }
    }

    /// <summary>
    /// Security block of a layer-2 event. The WPS flag is a public field, while the four strings
    /// are read through getters that map a zero pointer to an empty string.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NetEventDot11SecurityData
    {
        [MarshalAs(UnmanagedType.U4)]
        public int Dot11BssWpsEnabled;
        readonly nint _dot11BssWpsModes;
        readonly nint _dot11AuthType;
        readonly nint _dot11Encryption;
        readonly nint _dot11SecurityStandard;

        public string Dot11BssWpsModes()
        {
            return Marshal.PtrToStringAnsi(_dot11BssWpsModes) ?? string.Empty;
        }

        public string Dot11AuthType()
        {
            return Marshal.PtrToStringAnsi(_dot11AuthType) ?? string.Empty;
        }

        public string Dot11Encryption()
        {
            return Marshal.PtrToStringAnsi(_dot11Encryption) ?? string.Empty;
        }

        public string Dot11SecurityStandard()
        {
            return Marshal.PtrToStringAnsi(_dot11SecurityStandard) ?? string.Empty;
        }
    }

    /// <summary>
    /// Adapter inventory event with event type "device_network_adapter". It keeps only five of the
    /// strings in NetworkAdapterData and leaves out the driver fields and dates.
    /// </summary>
    public class NetworkAdapterEvent : IIntelligenceEvent
    {
        public string EventType => "device_network_adapter";

        public string NicDescription { get; set; } = string.Empty;

        public string NicModel { get; set; } = string.Empty;

        public string NicType { get; set; } = string.Empty;

        public string PhysicalAddress { get; set; } = string.Empty;

        public string NicManufacturer { get; set; } = string.Empty;

        public NetworkAdapterEvent() { }

        /// <summary>
        /// Reads every string out of the native struct in one step, so the event holds managed
        /// strings only; model and manufacturer go through the "Unknown" fallback.
        /// </summary>
        public static NetworkAdapterEvent FromNative(NetworkAdapterData native)
        {
            return new NetworkAdapterEvent
            {
                NicDescription = native.GetNicDescription(),
                NicModel = native.GetNicModel(),
                NicManufacturer = native.GetNicManufacturer(),
                NicType = native.GetNicType(),
                PhysicalAddress = native.GetPhysicalAddress()
            };
        }

        /// <summary>
        /// Builds a new dictionary on each call from six assignments, keyed by "event_type" and the
        /// NetworkAttributeName constants.
        /// </summary>
        public Dictionary<string, string> DataDictionary()
        {
            return new Dictionary<string, string>
            {
                ["event_type"] = EventType,
                [NetworkAttributeName.NicDescription] = NicDescription,
                [NetworkAttributeName.NicModel] = NicModel,
                [NetworkAttributeName.NicManufacturer] = NicManufacturer,
                [NetworkAttributeName.NicType] = NicType,
                [NetworkAttributeName.PhysicalAddress] = PhysicalAddress,
            };
        }
        
        /// <summary>
        /// JSON-shaped text for logging; only the EventType and NicDescription values are written
        /// inside quotes.
        /// </summary>
        public override string ToString()
        {
            return "{ \"EventType\" : \"" + EventType + "\", " +
                   "\"NicDescription\" : \"" + NicDescription + "\", " +
                   "\"NicType\" : " + NicType + ", " +
                   "\"PhysicalAddress\" : " + PhysicalAddress + ", " +
                   "\"NicModel\" : " + NicModel + ", " +
                   "\"NicManufacturer\" : " + NicManufacturer + " }";
        }
    }

    /// <summary>
    /// Layer-2 network event with event type "net_event". Type holds the native event code, which
    /// selects both the event name and the fields that DataDictionary reports.
    /// </summary>
    public class NetworkEvent : IIntelligenceEvent
    {
        public string EventType => "net_event";

        /// <summary>
        /// Native event code: GetEventName maps 0 to connected, 1 to disconnected, 2 to
        /// reconfigured and 3 to statistics; other values are kept but get no name.
        /// </summary>
        public int Type { get; set; }

        public string NicDescription { get; set; } = string.Empty;

        public string NicType { get; set; } = string.Empty;

        public string PhysicalAddress { get; set; } = string.Empty;

        public string ConnectionBreadcrumb { get; set; } = string.Empty;

        public string Dot11AvailableModes { get; set; } = string.Empty;

        public int Dot11Channel { get; set; }

        public float Dot11Frequency { get; set; }

        public string Dot11Mode { get; set; } = string.Empty;

        public int Dot11Rssi { get; set; }

        public string Dot11SecurityStandard { get; set; } = string.Empty;

        public int Dot11SignalQuality { get; set; }

        public string Dot11Ssid { get; set; } = string.Empty;

        public bool Ipv4Enabled { get; set; }

        public string Ipv4Addresses { get; set; } = string.Empty;

        public bool Ipv6Enabled { get; set; }

        public string Ipv6Addresses { get; set; } = string.Empty;

        public ulong L2RxAvgBps { get; set; }

        public ulong L2RxLinkSpeedBitsPs { get; set; }

        public ulong L2TxAvgBps { get; set; }

        public ulong L2TxLinkSpeedBitsPs { get; set; }

        /// <summary>
        /// Flattens the nested native blocks into one object but copies only part of each. For
        /// example, the DNS server, gateway and DHCP fields of IpInfo are left out, as are the WPS,
        /// auth type and encryption fields of the security block. Rssi and signal quality are read
        /// as public fields of Dot11StatsInfo.
        /// </summary>
        public static NetworkEvent FromNative(NetEventL2Data native)
        {
            return new NetworkEvent
            {
                Type = native.EventType,
                NicDescription = native.CommonInfo.GetNicDescription(),
                NicType = native.CommonInfo.GetNicType(),
                PhysicalAddress = native.CommonInfo.GetPhysicalAddress(),
                ConnectionBreadcrumb = native.CommonInfo.GetL2ConnectionBreadcrumb(),
                Dot11AvailableModes = native.Dot11BasicInfo.Dot11AvailableModes(),
                Dot11Frequency = native.Dot11BasicInfo.Dot11Frequency(),
                Dot11Channel = native.Dot11BasicInfo.Dot11Channel(),
                Dot11Mode = native.Dot11BasicInfo.Dot11Mode(),
                Dot11Rssi = native.Dot11StatsInfo.Dot11Rssi,
                Dot11SecurityStandard = native.Dot11SecurityInfo.Dot11SecurityStandard(),
                Dot11SignalQuality = native.Dot11StatsInfo.Dot11SignalQuality,
                Dot11Ssid = native.Dot11BasicInfo.Dot11Ssid(),
                Ipv4Enabled = native.IpInfo.Ipv4Enabled(),
                Ipv4Addresses = native.IpInfo.Ipv4Addresses(),
                Ipv6Enabled = native.IpInfo.Ipv6Enabled(),
                Ipv6Addresses = native.IpInfo.Ipv6Addresses(),
                L2RxAvgBps = native.L2StatsInfo.L2RxAvgBps,
                L2RxLinkSpeedBitsPs = native.L2StatsInfo.L2RxLinkSpeedBitsPs,
                L2TxAvgBps = native.L2StatsInfo.L2TxAvgBps,
                L2TxLinkSpeedBitsPs = native.L2StatsInfo.L2TxLinkSpeedBitsPs,
            };
        }

        /// <summary>
        /// Maps Type to an event name; any value outside 0 to 3 matches no case and returns an
        /// empty string.
        /// </summary>
        public string GetEventName()
        {
            var retVal = string.Empty;
            
            switch (Type)
            {
                case 0:
                    retVal = "net_event_l2_connected";
                    break;
                case 1:
                    retVal = "net_event_l2_disconnected";
                    break;
                case 2:
                    retVal = "net_event_l2_reconfigured";
                    break;
                case 3:
                    retVal = "net_event_l2_statistics";
                    break;
            }
            
            return retVal;
        }

        /// <summary>
        /// Writes six entries for every Type, then adds more by Type. A Type outside 0 to 3 matches
        /// no case and leaves only those six, with an empty event name.
        /// </summary>
        public Dictionary<string, string> DataDictionary()
        {
            var data = new Dictionary<string, string>
            {
                ["event_type"] = EventType,
                ["event_name"] = GetEventName(),
                [NetworkAttributeName.NicDescription] = NicDescription,
                [NetworkAttributeName.NicType] = NicType,
                [NetworkAttributeName.PhysicalAddress] = PhysicalAddress,
                [NetworkAttributeName.L2ConnectionBreadcrumb] = ConnectionBreadcrumb,
            };

            switch(Type)
            {
                // Connected and reconfigured events report IP state; Convert.ToString turns the
                // bools into "True" or "False".
                case 0: // Type = L2_CONNECTED
                case 2: // Type = L2_RECONFIGURED
                    data[NetworkAttributeName.Ipv4Enabled] = Convert.ToString(Ipv4Enabled);
                    data[NetworkAttributeName.Ipv4Addresses] = Ipv4Addresses;
                    data[NetworkAttributeName.Ipv6Enabled] = Convert.ToString(Ipv6Enabled);
                    data[NetworkAttributeName.Ipv6Addresses] = Ipv6Addresses;

                    // Dot11 fields are added only when NicType equals "Wireless" exactly. The
                    // comparison is ordinal and case-sensitive, so any other spelling or an empty
                    // NicType skips them.
                    if (NicType == "Wireless")
                    {
                        data[NetworkAttributeName.Dot11AvailableModes] = Dot11AvailableModes;
                        data[NetworkAttributeName.Dot11Channel] = Convert.ToString(Dot11Channel);
                        // Convert.ToString formats the float with the current culture, so the
                        // decimal separator depends on the process's culture settings.
                        data[NetworkAttributeName.Dot11Frequency] = Convert.ToString(Dot11Frequency);
                        data[NetworkAttributeName.Dot11Mode] = Dot11Mode;
                        data[NetworkAttributeName.Dot11Rssi] = Convert.ToString(Dot11Rssi);
                        data[NetworkAttributeName.Dot11SecurityStandard] = Dot11SecurityStandard;
                        data[NetworkAttributeName.Dot11SignalQuality] = Convert.ToString(Dot11SignalQuality);
                        data[NetworkAttributeName.Dot11Ssid] = Dot11Ssid;
                    }
                    break;
                // A disconnect adds no IP entries and keeps only signal strength and quality, and
                // only for wireless adapters.
                case 1: // Type = L2_DISCONNECTED
                    if (NicType == "Wireless")
                    {
                        data[NetworkAttributeName.Dot11Rssi] = Convert.ToString(Dot11Rssi);
                        data[NetworkAttributeName.Dot11SignalQuality] = Convert.ToString(Dot11SignalQuality);
                    }
                    break;
                // Statistics events always carry the four link counters as decimal strings of the
                // ulong values, and wireless adapters also get RSSI, signal quality and SSID. For
                // example, a wired adapter with Type 3 yields the six common entries plus these
                // four.
                case 3: // Type = L2_STATISTICS
                    data[NetworkAttributeName.L2TxLinkSpeedBitsPs] = Convert.ToString(L2TxLinkSpeedBitsPs);
                    data[NetworkAttributeName.L2RxLinkSpeedBitsPs] = Convert.ToString(L2RxLinkSpeedBitsPs);
                    data[NetworkAttributeName.L2TxAvgBps] = Convert.ToString(L2TxAvgBps);
                    data[NetworkAttributeName.L2RxAvgBps] = Convert.ToString(L2RxAvgBps);

                    if (NicType == "Wireless")
                    {
                        data[NetworkAttributeName.Dot11Rssi] = Convert.ToString(Dot11Rssi);
                        data[NetworkAttributeName.Dot11SignalQuality] = Convert.ToString(Dot11SignalQuality);
                        data[NetworkAttributeName.Dot11Ssid] = Dot11Ssid;
                    }
                    break;
            }
            
            return data;
        }
        
        /// <summary>
        /// JSON-shaped text for logging, with the event name resolved from Type; the Dot11, IP and
        /// statistics fields are left out.
        /// </summary>
        public override string ToString()
        {
            return "{ \"EventType\" : \"" + EventType + "\", " +
                   "\"EventName\" : \"" + GetEventName() + "\", " +
                   "\"NicDesc\" : " + NicDescription + ", " +
                   "\"NicType\" : " + NicType + ", " +
                   "\"PhysicalAddress\" : " + PhysicalAddress + ", " +
                   "\"ConnectionBreadCrumb\" : " + ConnectionBreadcrumb + " }";
        }
    }
}
