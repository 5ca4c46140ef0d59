namespace Brinoto.Core.Profiles
{
    /// <summary>
    /// The proxy protocol a profile speaks to its server.
    /// </summary>
    /// <remarks>
    /// Stored by member name, so a member must never be renamed.
    /// </remarks>
    public enum ProxyProtocol
    {
        Vless,
        Vmess,
        Trojan,
        Shadowsocks,
        Shadowsocks2022
    }
}
