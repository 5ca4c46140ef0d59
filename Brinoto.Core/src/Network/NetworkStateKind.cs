namespace Brinoto.Core.Network
{
    /// <summary>
    /// Which kind of host state a <see cref="NetworkStateKey"/> names.
    /// </summary>
    /// <remarks>
    /// A key is written with the kind's number, so the numbers are fixed.
    /// </remarks>
    public enum NetworkStateKind
    {
        /// <summary>No kind; a key refuses it.</summary>
        Unspecified = 0,

        /// <summary>The name servers of one interface, for one address family.</summary>
        Resolver = 1,

        /// <summary>An IPv4 route in the host's routing table.</summary>
        Ipv4DefaultRoute = 2,

        /// <summary>An IPv6 route in the host's routing table.</summary>
        Ipv6DefaultRoute = 3
    }
}
