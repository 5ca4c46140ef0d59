namespace Brinoto.Core.Network
{
    /// <summary>
    /// How name servers are asked through the tunnel. The numbers are the contract's
    /// <c>DnsTransportPreference</c>, and the preference store keeps the name.
    /// </summary>
    public enum DnsTransportMode
    {
        /// <summary>UDP, then TCP, learning during one selection which transport the path refuses.</summary>
        Automatic = 0,

        /// <summary>UDP only.</summary>
        Udp = 1,

        /// <summary>TCP only.</summary>
        Tcp = 2,

        /// <summary>UDP, then TCP, for every name server.</summary>
        UdpThenTcp = 3
    }
}
