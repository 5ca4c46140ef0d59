namespace Brinoto.Core.Network
{
    /// <summary>One transport a name server can be asked over.</summary>
    public enum DnsTransport
    {
        /// <summary>A datagram, through the local proxy's UDP relay.</summary>
        Udp,

        /// <summary>A stream, through the local proxy.</summary>
        Tcp
    }
}
