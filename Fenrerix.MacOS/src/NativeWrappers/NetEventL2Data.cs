/*
 * Native layout of one layer-2 network event: an event-type code, then blocks for common adapter
 * data, Dot11 basic, security and stats data, IP settings and link statistics, which
 * NetworkEvent.FromNative flattens.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Fenrerix.Common.Targets.Intelligence;
using Fenrerix.Common.Targets;

namespace Fenrerix.MacOS.NativeWrappers
{
    [ExcludeFromCodeCoverage]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NetEventL2Data
    {
        [MarshalAs(UnmanagedType.U4)]
        public int EventType;
        public NetEventCommonData CommonInfo;
        public NetEventDot11BasicData Dot11BasicInfo;
        public NetEventDot11SecurityData Dot11SecurityInfo;
        public NetEventDot11StatsData Dot11StatsInfo;
        public NetEventIPData IpInfo;
        public NetEventL2StatsData L2StatsInfo;
    }
}
