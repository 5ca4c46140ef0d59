using System;
using System.Runtime.InteropServices;

namespace Brinoto.Platform.Interop
{
    /// <summary>
    /// The IP Helper, DNS client and WinHTTP entry points the network readers and mutators use,
    /// declared as Windows documents them.
    /// </summary>
    internal static partial class NativeMethods
    {
        /// <summary>AF_INET.</summary>
        internal const ushort AfInet = 2;

        /// <summary>AF_INET6.</summary>
        internal const ushort AfInet6 = 23;

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern uint ConvertInterfaceLuidToIndex(ref ulong interfaceLuid, out uint interfaceIndex);

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern uint ConvertInterfaceIndexToLuid(uint interfaceIndex, out ulong interfaceLuid);

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern uint ConvertInterfaceLuidToGuid(ref ulong interfaceLuid, out Guid interfaceGuid);

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern uint ConvertInterfaceGuidToLuid(ref Guid interfaceGuid, out ulong interfaceLuid);

        /// <summary>Reads one interface's per-family row; Family and InterfaceLuid (or index) select it.</summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern uint GetIpInterfaceEntry(ref MibIpInterfaceRow row);

        /// <summary>
        /// Returns a MIB_IPFORWARD_TABLE2: a ULONG row count, then the rows from offset 8 (the
        /// rows hold a 64-bit LUID, so they are 8-byte aligned on x86 and x64 alike). The table is
        /// released with <see cref="FreeMibTable"/>.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern uint GetIpForwardTable2(ushort family, out IntPtr table);

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern void FreeMibTable(IntPtr memory);

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern void InitializeIpForwardEntry(ref MibIpForwardRow2 row);

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern uint CreateIpForwardEntry2(ref MibIpForwardRow2 row);

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern uint SetIpForwardEntry2(ref MibIpForwardRow2 row);

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern uint DeleteIpForwardEntry2(ref MibIpForwardRow2 row);

        /// <summary>Undocumented but long-standing export of the DNS client; clears its cache.</summary>
        [DllImport("dnsapi.dll", ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DnsFlushResolverCache();

        /// <summary>The machine's WinHTTP proxy; the strings it returns are freed with <see cref="GlobalFree"/>.</summary>
        [DllImport("winhttp.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool WinHttpGetDefaultProxyConfiguration(ref WinHttpProxyInfo proxyInfo);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern IntPtr GlobalFree(IntPtr memory);
    }

    /// <summary>
    /// SOCKADDR_INET: a SOCKADDR_IN or SOCKADDR_IN6 in one 28-byte union. Address bytes are kept
    /// in network order.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    internal struct SockaddrInet
    {
        [FieldOffset(0)] public ushort Family;
        [FieldOffset(2)] public ushort Port;
        [FieldOffset(4)] public uint Ipv4Address;
        [FieldOffset(4)] public uint Ipv6FlowInfo;
        [FieldOffset(8)] public uint Ipv6Word0;
        [FieldOffset(12)] public uint Ipv6Word1;
        [FieldOffset(16)] public uint Ipv6Word2;
        [FieldOffset(20)] public uint Ipv6Word3;
        [FieldOffset(24)] public uint Ipv6ScopeId;
    }

    /// <summary>
    /// MIB_IPFORWARD_ROW2, 104 bytes. DestinationPrefix and DestinationPrefixLength together are
    /// the native IP_ADDRESS_PREFIX (padded to 32 bytes). The offsets are spelled out because
    /// marshalers differ on the alignment of an explicit-layout field such as SOCKADDR_INET.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 104)]
    internal struct MibIpForwardRow2
    {
        [FieldOffset(0)] public ulong InterfaceLuid;
        [FieldOffset(8)] public uint InterfaceIndex;
        [FieldOffset(12)] public SockaddrInet DestinationPrefix;
        [FieldOffset(40)] public byte DestinationPrefixLength;
        [FieldOffset(44)] public SockaddrInet NextHop;
        [FieldOffset(72)] public byte SitePrefixLength;
        [FieldOffset(76)] public uint ValidLifetime;
        [FieldOffset(80)] public uint PreferredLifetime;
        [FieldOffset(84)] public uint Metric;
        [FieldOffset(88)] public int Protocol;
        [FieldOffset(92)] public byte Loopback;
        [FieldOffset(93)] public byte AutoconfigureAddress;
        [FieldOffset(94)] public byte Publish;
        [FieldOffset(95)] public byte Immortal;
        [FieldOffset(96)] public uint Age;
        [FieldOffset(100)] public int Origin;
    }

    /// <summary>MIB_IPINTERFACE_ROW, 168 bytes. BOOLEAN fields are single bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MibIpInterfaceRow
    {
        public ushort Family;
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public uint MaxReassemblySize;
        public ulong InterfaceIdentifier;
        public uint MinRouterAdvertisementInterval;
        public uint MaxRouterAdvertisementInterval;
        public byte AdvertisingEnabled;
        public byte ForwardingEnabled;
        public byte WeakHostSend;
        public byte WeakHostReceive;
        public byte UseAutomaticMetric;
        public byte UseNeighborUnreachabilityDetection;
        public byte ManagedAddressConfigurationSupported;
        public byte OtherStatefulConfigurationSupported;
        public byte AdvertiseDefaultRoute;
        public int RouterDiscoveryBehavior;
        public uint DadTransmits;
        public uint BaseReachableTime;
        public uint RetransmitTime;
        public uint PathMtuDiscoveryTimeout;
        public int LinkLocalAddressBehavior;
        public uint LinkLocalAddressTimeout;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public uint[] ZoneIndices;
        public uint SitePrefixLength;
        public uint Metric;
        public uint NlMtu;
        public byte Connected;
        public byte SupportsWakeUpPatterns;
        public byte SupportsNeighborDiscovery;
        public byte SupportsRouterDiscovery;
        public uint ReachableTime;
        public byte TransmitOffload;
        public byte ReceiveOffload;
        public byte DisableDefaultRoutes;
    }

    /// <summary>WINHTTP_PROXY_INFO. Proxy and ProxyBypass are LPWSTR allocated by WinHTTP.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WinHttpProxyInfo
    {
        public uint AccessType;
        public IntPtr Proxy;
        public IntPtr ProxyBypass;
    }
}
