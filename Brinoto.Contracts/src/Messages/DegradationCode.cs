namespace Brinoto.Contracts.Messages;

/// <summary>
/// Identifies the specific cause of a degraded connection.
/// </summary>
/// <remarks>
/// The values are stable identifiers; new entries are appended and existing values are never
/// renumbered.
/// </remarks>
public enum DegradationCode
{
    /// <summary>The local adapter's IPv6 default route owns traffic the remote route does not contain.</summary>
    Ipv6Contained = 1,

    /// <summary>Some configured verification checks failed while connectivity was otherwise established.</summary>
    PartialVerification = 2,

    /// <summary>Route-specific DNS could not be applied, so the remote interface default is used.</summary>
    DnsFallback = 3,

    /// <summary>An administrator, network policy or another tool changed a setting owned by this connection.</summary>
    ExternalModification = 4,

    /// <summary>The packet engine applied its compatibility fallback after a protocol setup failure.</summary>
    CompatibilityFallback = 5,

    /// <summary>
    /// The person chose the network's own resolvers, which offer no confidentiality from the
    /// operator.
    /// </summary>
    NetworkDnsAllowed = 6,
}
