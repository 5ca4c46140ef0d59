namespace Brinoto.Core.Network
{
    /// <summary>What a tunnel plan does with the host's IPv6 traffic.</summary>
    /// <remarks>Sent on the wire as its number.</remarks>
    public enum Ipv6Outcome
    {
        /// <summary>The host has no IPv6 route, so there is nothing to handle.</summary>
        NotPresent = 0,

        /// <summary>IPv6 is carried through the tunnel.</summary>
        Carried = 1,

        /// <summary>IPv6 is held at the tunnel adapter and goes nowhere.</summary>
        Contained = 2,

        /// <summary>IPv6 would leave outside the tunnel.</summary>
        Leaking = 3,

        /// <summary>IPv6 keeps its own route outside the tunnel, and the user is told.</summary>
        BypassPreserved = 4
    }
}
