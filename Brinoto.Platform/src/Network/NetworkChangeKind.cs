namespace Brinoto.Platform.Network
{
    /// <summary>
    /// What set off a coalesced network change.
    /// </summary>
    public enum NetworkChangeKind
    {
        /// <summary>An address, route or interface changed. The default, and the kind a window starts from.</summary>
        AddressChanged = 0,

        /// <summary>The framework's view of whether any network is usable flipped.</summary>
        AvailabilityChanged = 1,

        /// <summary>A caller asked for the network to be looked at again.</summary>
        Requested = 2,
    }
}
