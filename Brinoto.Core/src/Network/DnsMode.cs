namespace Brinoto.Core.Network
{
    /// <summary>
    /// Which name servers the user asked for. The numbers are the contract's <c>DnsPreferenceMode</c>,
    /// and the preference store keeps the name.
    /// </summary>
    public enum DnsMode
    {
        /// <summary>The service chooses a public name server that answers through the tunnel.</summary>
        Automatic = 0,

        /// <summary>Cloudflare's public name servers.</summary>
        Cloudflare = 1,

        /// <summary>Google's public name servers.</summary>
        Google = 2,

        /// <summary>Quad9's public name servers.</summary>
        Quad9 = 3,

        /// <summary>Name servers the user entered.</summary>
        Custom = 4,

        /// <summary>The network's own name servers, left as they are; lookups leave outside the tunnel.</summary>
        NetworkDns = 5
    }
}
