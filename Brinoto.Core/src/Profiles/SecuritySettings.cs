using System.Collections.Generic;

namespace Brinoto.Core.Profiles
{
    /// <summary>
    /// The security layer a profile uses and its parameters. Fields a layer does not use stay
    /// <c>null</c>.
    /// </summary>
    /// <remarks>
    /// There is deliberately no way to turn certificate validation off.
    /// </remarks>
    public sealed class SecuritySettings
    {
        public SecuritySettings(SecurityKind kind)
        {
            Kind = kind;
            AlpnProtocols = new List<string>();
        }

        public SecurityKind Kind { get; private set; }

        /// <summary>The TLS server name (SNI), when it differs from the server address.</summary>
        public string ServerName { get; set; }

        /// <summary>The TLS client fingerprint to imitate, such as <c>chrome</c>.</summary>
        public string ClientFingerprint { get; set; }

        /// <summary>The REALITY server public key.</summary>
        public string RealityPublicKey { get; set; }

        /// <summary>The REALITY short id.</summary>
        public string RealityShortId { get; set; }

        /// <summary>The REALITY spider path.</summary>
        public string RealitySpiderX { get; set; }

        /// <summary>The ALPN protocols to offer, in order. Never null.</summary>
        public IList<string> AlpnProtocols { get; private set; }
    }
}
