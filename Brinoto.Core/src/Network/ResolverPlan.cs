using System;

namespace Brinoto.Core.Network
{
    /// <summary>How the name servers in force while connected are reached.</summary>
    public enum ResolverDecision
    {
        /// <summary>The host's own name servers stay in force, reached outside the tunnel.</summary>
        Bypassed,

        /// <summary>A name server that answered through the tunnel is put in force.</summary>
        ThroughTunnel,

        /// <summary>A name server supplied with the connection is put in force without being asked first.</summary>
        BootstrapRouted
    }

    /// <summary>
    /// The name-server part of a tunnel plan: whether the host's name servers change, to what, and why.
    /// </summary>
    public sealed class ResolverPlan
    {
        private ResolverPlan(bool requiresChange, NetworkAddress resolver, string reason, ResolverDecision decision, bool leakAccepted)
        {
            RequiresChange = requiresChange;
            Resolver = resolver;
            Reason = reason ?? string.Empty;
            Decision = decision;
            LeakAccepted = leakAccepted;
        }

        /// <summary>True when the plan points the host at <see cref="Resolver"/>.</summary>
        public bool RequiresChange { get; private set; }

        /// <summary>The name server put in force, or null when nothing changes.</summary>
        public NetworkAddress Resolver { get; private set; }

        /// <summary>What the user is told about name resolution while connected.</summary>
        public string Reason { get; private set; }

        public ResolverDecision Decision { get; private set; }

        /// <summary>True when lookups knowingly leave outside the tunnel.</summary>
        public bool LeakAccepted { get; private set; }

        /// <summary>The host's name servers stay as they are.</summary>
        public static ResolverPlan Keep(string reason)
        {
            return new ResolverPlan(false, null, reason, ResolverDecision.Bypassed, false);
        }

        /// <summary>The host's name servers stay as they are, and lookups leave outside the tunnel by the user's choice.</summary>
        public static ResolverPlan KeepAndLeak(string reason)
        {
            return new ResolverPlan(false, null, reason, ResolverDecision.Bypassed, true);
        }

        /// <summary>A name server supplied with the connection is put in force.</summary>
        public static ResolverPlan Supplied(NetworkAddress resolver, string reason)
        {
            if (resolver == null) throw new ArgumentNullException("resolver");
            return new ResolverPlan(true, resolver, reason, ResolverDecision.BootstrapRouted, false);
        }

        /// <summary>
        /// The host is pointed at <paramref name="resolver"/>. <paramref name="rejectedLocal"/> says it
        /// is on the local network, so lookups to it do not travel through the tunnel.
        /// </summary>
        public static ResolverPlan Replace(NetworkAddress resolver, string reason, bool rejectedLocal)
        {
            if (resolver == null) throw new ArgumentNullException("resolver");
            return rejectedLocal
                ? new ResolverPlan(true, resolver, reason, ResolverDecision.Bypassed, true)
                : new ResolverPlan(true, resolver, reason, ResolverDecision.ThroughTunnel, false);
        }
    }
}
