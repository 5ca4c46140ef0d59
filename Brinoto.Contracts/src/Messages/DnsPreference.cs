namespace Brinoto.Contracts.Messages;

/// <summary>
/// Which resolvers the connection uses.
/// </summary>
public enum DnsPreferenceMode
{
    /// <summary>
    /// Automatic is the zero value and so the default when no mode is given.
    /// </summary>
    Automatic = 0,
    Cloudflare = 1,
    Google = 2,
    Quad9 = 3,
    Custom = 4,
    NetworkDns = 5,
}

/// <summary>
/// How DNS queries are carried to the resolvers.
/// </summary>
public enum DnsTransportPreference
{
    /// <summary>
    /// Automatic is the zero value and so the default when no transport is given.
    /// </summary>
    Automatic = 0,
    Udp = 1,
    Tcp = 2,
    UdpThenTcp = 3,
}
