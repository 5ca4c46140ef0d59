using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Brinoto.Core.Environment;
using Brinoto.Core.Environment.Prerequisites;

namespace Brinoto.Core.Diagnostics
{
    /// <summary>One adapter, as the machine sees it.</summary>
    /// <remarks>
    /// Where each high speed suite on Windows has failed in one way or another, it
    /// has failed on the seam between itself and the adapter: the tunnel that outlived the
    /// app, the DNS that stayed on the physical card, the virtual interface that refused to
    /// carry a route. So an adapter is recorded in full, down to the index of its routes,
    /// because "we changed the interface but not the route to the server" is only a finding
    /// when we know which interface has which route.
    ///
    /// Created by the adapter reader; returns a detached copy, owns its address lists.
    /// </remarks>
    public sealed class AdapterSnapshot
    {
        /// <summary>Creates a snapshot with empty address lists.</summary>
        public AdapterSnapshot()
        {
            // The lists are created here and only ever mutated through their getters, so a reader
            // fills them in place and a consumer never sees a null list, only an empty one.
            UnicastAddresses = new List<string>();
            GatewayAddresses = new List<string>();
            DnsAddresses = new List<string>();
        }

        /// <summary>An id that stays with the adapter across reads when the machine gives one.</summary>
        public string Id { get; set; }

        /// <summary>The adapter's user-visible name ("Ethernet", "wg0", "tun0").</summary>
        public string Name { get; set; }

        /// <summary>The driver's description, usually the one that makes a virtual adapter unmistakable.</summary>
        public string Description { get; set; }

        /// <summary>The category of the medium ("Ethernet", "Wi-Fi", "Tunnel", "Other").</summary>
        public string InterfaceType { get; set; }

        /// <summary>"Up" or one of the other states the machine reports; nothing is normalised away.</summary>
        public string OperationalStatus { get; set; }

        /// <summary>The hardware address, kept because it is how an adapter is recognised across a reinstall.</summary>
        public string PhysicalAddress { get; set; }

        /// <summary>Link speed in bits per second as the driver reports it, or null when it does not say.</summary>
        public long? SpeedBitsPerSecond { get; set; }

        /// <summary>The index routes on this adapter refer to, or null when this adapter does not carry IPv4.</summary>
        public int? Ipv4InterfaceIndex { get; set; }

        /// <summary>The index routes on this adapter refer to, or null when this adapter does not carry IPv6.</summary>
        public int? Ipv6InterfaceIndex { get; set; }

        /// <summary>The IPv4 interface metric, the number which orders routes with equal prefixes.</summary>
        public int? Ipv4Metric { get; set; }

        /// <summary>MTU in bytes, or null when the reader does not have one.</summary>
        public int? Mtu { get; set; }

        /// <summary>Whether the adapter is configured by DHCP, or null when that is not visible.</summary>
        public bool? DhcpEnabled { get; set; }

        /// <summary>Whether the driver describes this adapter as virtual or a tunnel rather than as hardware.</summary>
        public bool IsVirtualOrTunnel { get; set; }

        /// <summary>Every unicast address on the adapter, written as the machine writes it.</summary>
        public IList<string> UnicastAddresses { get; private set; }

        /// <summary>The gateways the adapter is pointed at, the same gateway being sometimes one answer for several destinations.</summary>
        public IList<string> GatewayAddresses { get; private set; }

        /// <summary>The servers given out by manual configuration, or the DHCP ones when automatic, whichever the machine reports.</summary>
        public IList<string> DnsAddresses { get; private set; }
    }

    /// <summary>One row of an IPv4 or IPv6 forwarding table, as the machine sees it.</summary>
    /// <remarks>
    /// A congested tunnel leaves its mark here before anywhere else: the default route moves
    /// to another interface with a lower metric, the endpoint's route disappears with the
    /// tunnel that was carrying it, and a /32 route to the server by the physical gateway
    /// appears. This record plus the interface table is the evidence of that conflict.
    ///
    /// Created by the route reader; a detached snapshot, nothing else touches it.
    /// </remarks>
    public sealed class RouteSnapshot
    {
        /// <summary>The destination network as the machine writes it, for example 203.0.113.0.</summary>
        public string DestinationPrefix { get; set; }

        /// <summary>The number of leading bits the prefix constrains: 32 for one host, 0 for the default route.</summary>
        public int PrefixLength { get; set; }

        /// <summary>Where traffic for this route goes next, null when the route is directly reachable.</summary>
        public string NextHop { get; set; }

        /// <summary>The interface the route leaves by, compared against the adapters' interface indexes.</summary>
        public int InterfaceIndex { get; set; }

        /// <summary>The route's metric, the number Windows orders an equal prefix by.</summary>
        public int Metric { get; set; }

        /// <summary>"IPv4" or "IPv6", because a route of one family says nothing about the other.</summary>
        public string AddressFamily { get; set; }

        /// <summary>True for the default route every connection riding this family rides.</summary>
        public bool IsDefaultRoute { get; set; }

        /// <summary>True for a route that stays on loopback, which is not part of any path worth compiling for a VPN.</summary>
        public bool IsLoopback { get; set; }
    }

    /// <summary>The proxy the system has configured, as both of Windows's APIs record it.</summary>
    /// <remarks>
    /// WinINet and WinHTTP are separate settings with separate interpretations, and most
    /// clean-up failures have been about one of them being enabled while the tool only
    /// switched off the other. A system proxy and a transparent tunnel competing for the
    /// same traffic are reported as what they are: a conflict.
    ///
    /// Created by the proxy reader; a detached snapshot.
    /// </remarks>
    public sealed class SystemProxySnapshot
    {
        // The two APIs are not two renderings of one setting. WinINet's proxy is per user
        // and flips over as the account changes; WinHTTP's is per machine. "The system proxy
        // is enabled" means nothing until it says from which of the two it is read.

        /// <summary>Whether WinINet's per-user proxy switch is on, or null when the key could not be read.</summary>
        public bool? WinInetProxyEnabled { get; set; }

        /// <summary>WinINet's proxy server string exactly as stored, which is where weak tools leave residue.</summary>
        public string WinInetProxyServer { get; set; }

        /// <summary>WinINet's bypass list exactly as stored.</summary>
        public string WinInetProxyBypass { get; set; }

        /// <summary>The PAC URL WinINet would fetch, reported, never fetched.</summary>
        public string WinInetAutoConfigUrl { get; set; }

        /// <summary>WinHTTP's access type as the machine reports it.</summary>
        public string WinHttpAccessType { get; set; }

        /// <summary>WinHTTP's proxy server, or null when none is configured.</summary>
        public string WinHttpProxy { get; set; }

        /// <summary>WinHTTP's bypass list, or null when none is configured.</summary>
        public string WinHttpProxyBypass { get; set; }

        /// <summary>Which identity the read was made under, recorded because WinINet's answer is truthfully per user.</summary>
        public string ReadAsIdentity { get; set; }
    }

    /// <summary>The machine's clock at the time of a check, set against a reference where one was asked for.</summary>
    /// <remarks>
    /// Handshakes and certificate checks are the first things to notice substantial skew,
    /// and the failure lands inside the engine with a message about certificates. The
    /// reference is optional: asking an external time server on every connection check
    /// would be network use nobody opted into, so the default is the reading the machine
    /// already has, and a reference is asked for when the user is diagnosing.
    ///
    /// Created by the time reader; a detached snapshot.
    /// </remarks>
    public sealed class TimeSnapshot
    {
        /// <summary>When the machine itself says it is, in UTC.</summary>
        public DateTime SystemUtc { get; set; }

        /// <summary>The configured time zone, as its identifier.</summary>
        public string TimeZoneId { get; set; }

        /// <summary>The current offset from UTC in minutes, the number that is left once the zone name is gone.</summary>
        public int UtcOffsetMinutes { get; set; }

        /// <summary>The state of the Windows Time service as the machine reports it, with no assumption about what else keeps the clock.</summary>
        public string WindowsTimeServiceStatus { get; set; }

        /// <summary>When a reference said it was, in UTC, or null when none was asked for.</summary>
        public DateTime? ReferenceUtc { get; set; }

        /// <summary>The reference's identifier, so the offset does not later read as the machine's own.</summary>
        public string ReferenceSource { get; set; }

        /// <summary>The signed difference in seconds between the machine and the reference, or null without one.</summary>
        public double? SkewSeconds { get; set; }

        /// <summary>The skew's band, reported as a band rather than as a single suspicious number.</summary>
        public ClockSkewSeverity SkewSeverity { get; set; }
    }

    /// <summary>One of the support prerequisites, as the environment has it now.</summary>
    public sealed class PrerequisiteSnapshot
    {
        /// <summary>Which prerequisite this is.</summary>
        public PrerequisiteId Id { get; set; }

        /// <summary>Whether it is present, absent or the wrong version.</summary>
        public PrerequisiteState State { get; set; }

        /// <summary>What was found on the machine that supports the state.</summary>
        public string Evidence { get; set; }

        /// <summary>Whether this blocks a connection, or only concerns setup and a repair.</summary>
        public bool IsBlocking { get; set; }
    }
}
