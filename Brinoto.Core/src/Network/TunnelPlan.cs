using System;
using System.Collections.Generic;
using Brinoto.Core.Errors;

namespace Brinoto.Core.Network
{
    /// <summary>
    /// What is known about the underlay before any change is planned: the real service and
    /// adapter to exempt, the current full-tunnel route, and the server endpoints whose addresses
    /// may result from resolution.
    ///
    /// Supplied by the caller, not fetched here, so the planner stays a pure function of
    /// declarations.
    /// </summary>
    public sealed class TunnelPlanRequest
    {
        public TunnelPlanRequest(NetworkUnderlay underlay, NetworkInterfaceId tunnelInterface, NetworkAddress tunnelGateway)
        {
            if (underlay == null) throw new ArgumentNullException("underlay");
            if (tunnelInterface == null) throw new ArgumentNullException("tunnelInterface");
            if (tunnelGateway == null) throw new ArgumentNullException("tunnelGateway");

            Underlay = underlay;
            TunnelInterface = tunnelInterface;
            TunnelGateway = tunnelGateway;
            // The IPv6 policy defaults to Contain unless the caller sets another.
            Ipv6Policy = Ipv6TunnelPolicy.Contain;
        }

        public NetworkUnderlay Underlay { get; private set; }

        public NetworkInterfaceId TunnelInterface { get; private set; }
        public NetworkAddress TunnelGateway { get; private set; }

        /// <summary>
        /// Tunnel gateway for the IPv6 family, when the tunnel serves that family. Absent for an
        /// IPv4-only tunnel and for a server with no IPv6 reachability.
        /// </summary>
        public NetworkAddress TunnelGatewayIpv6 { get; set; }
        /// <summary>
        /// The list is fixed per request; callers add to it rather than replacing it.
        /// </summary>
        public IList<NetworkAddress> ServerAddresses { get { return _serverAddresses; } }

        /// <summary>Declared resolver servers, before redirect or family reconciliation is decided.</summary>
        public ResolverPlan Resolvers { get; set; }

        public Ipv6TunnelPolicy Ipv6Policy { get; set; }

        /// <summary>
        /// True only when the client itself executes the underlay move.
        /// </summary>
        public bool EngineRunsOnHost { get; set; }

        private readonly List<NetworkAddress> _serverAddresses = new List<NetworkAddress>();
    }

    /// <summary>
    /// The outcome of planning a tunnel: either a full plan, or a failure on a named outcome.
    /// </summary>
    public sealed class TunnelPlanResult
    {
        private TunnelPlanResult()
        {
            FailureCode = ErrorCode.None;
            Detail = string.Empty;
        }

        public NetworkChangePlan Plan { get; private set; }
        /// <summary>
        /// Success is defined only by a plan being present, and Failed never sets one.
        /// </summary>
        public bool Succeeded { get { return Plan != null; } }

        public ErrorCode FailureCode { get; private set; }
        public string Detail { get; private set; }

        /// <summary>The family policy's outcome.</summary>
        public Ipv6Outcome Ipv6 { get; private set; }

        /// <summary>What, if anything, was chosen to carry the exempt service past the tunnel.</summary>
        public NetworkInterfaceId BypassInterface { get; private set; }

        public IList<string> Announcements { get { return _announcements; } }

        /// <summary>
        /// A plan can succeed and still be degraded when IPv6 was contained rather than served.
        /// </summary>
        public bool IsDegraded { get { return Ipv6 == Ipv6Outcome.Contained; } }

        /// <summary>
        /// A failure defaults to IPv6 NotPresent unless the caller supplies the outcome the policy
        /// had already reached.
        /// </summary>
        internal static TunnelPlanResult Failed(ErrorCode code, string detail, Ipv6Outcome ipv6 = Ipv6Outcome.NotPresent)
        {
            return new TunnelPlanResult { FailureCode = code, Detail = detail, Ipv6 = ipv6 };
        }

        internal static TunnelPlanResult Built(NetworkChangePlan plan, Ipv6Outcome ipv6, NetworkInterfaceId bypassInterface)
        {
            return new TunnelPlanResult { Plan = plan, Ipv6 = ipv6, BypassInterface = bypassInterface };
        }

        private readonly List<string> _announcements = new List<string>();
    }
}
