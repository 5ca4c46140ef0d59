namespace Brinoto.Core.Network
{
    /// <summary>What a tunnel plan is asked to do with IPv6 on a host that has an IPv6 route.</summary>
    public enum Ipv6TunnelPolicy
    {
        /// <summary>Capture IPv6 at the tunnel adapter so it cannot leave outside the tunnel.</summary>
        Contain,

        /// <summary>Carry IPv6 through the tunnel; refused when the tunnel has no IPv6 gateway.</summary>
        Carry,

        /// <summary>Leave IPv6 alone; refused, since it would leave outside the tunnel.</summary>
        Ignore,

        /// <summary>IPv6 through the tunnel where the tunnel serves it; planned like <see cref="Contain"/>.</summary>
        NativeTunnelOrBypass
    }
}
