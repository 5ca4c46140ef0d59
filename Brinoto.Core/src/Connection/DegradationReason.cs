namespace Brinoto.Core.Connection
{
    /// <summary>Why a connection that is connected is degraded.</summary>
    /// <remarks>The numbers are those of the contract's <c>DegradationCode</c>.</remarks>
    public enum DegradationReason
    {
        /// <summary>IPv6 is held at the tunnel rather than carried.</summary>
        Ipv6Contained = 1,

        /// <summary>Connectivity was only partly verified.</summary>
        PartialVerification = 2,

        /// <summary>DNS fell back to a second choice.</summary>
        DnsFallback = 3,

        /// <summary>A route or the tunnel was changed from outside.</summary>
        ExternalModification = 4,

        /// <summary>The operator allowed the network's own DNS.</summary>
        NetworkDnsAllowed = 6
    }
}
