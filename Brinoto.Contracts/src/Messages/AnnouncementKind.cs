namespace Brinoto.Contracts.Messages;

/// <summary>
/// The kind of notice attached to a connection for the person to see.
/// </summary>
public enum AnnouncementKind
{
    /// <summary>
    /// None is the zero value and is what an omitted kind deserialises to.
    /// </summary>
    None = 0,
    Ipv6Contained = 1,
    ResolversKept = 2,
    ResolversReplaced = 3,
    ExternalSettingPreserved = 4,
    ForeignTunnelPresent = 5,
    Ipv6ServerAddressSkipped = 6,
    RebuildingAfterNetworkChange = 7,
    RebuildingAfterResume = 8,
    NetworkDnsInUse = 9,
    RecoveryRequired = 10,
    /// <summary>IPv6 traffic keeps the machine's own route and does not pass through the tunnel.</summary>
    Ipv6Bypassed = 11,
}
