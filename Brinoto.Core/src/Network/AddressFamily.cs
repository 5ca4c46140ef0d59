namespace Brinoto.Core.Network
{
    /// <summary>The family of a <see cref="NetworkAddress"/>.</summary>
    public enum AddressFamily
    {
        /// <summary>IPv4: four bytes.</summary>
        Ipv4,

        /// <summary>IPv6: sixteen bytes.</summary>
        Ipv6
    }
}
