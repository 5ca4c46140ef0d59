using System;
using System.Collections.Generic;
using System.Linq;
using Brinoto.Core.Profiles;

namespace Brinoto.Engines
{
    /// <summary>
    /// What one engine build actually supports: verified against that build, not copied from
    /// the support table in `ENGINE-LIMITATIONS.md` (ADR-011).
    ///
    /// The compatibility layer asks these questions and nothing else, which keeps the rule
    /// "the bridge never names an engine's internal type" intact on both sides. Protocol and
    /// transport support is recorded here, measured from the binary (`ProtocolMatrix`); the
    /// cipher lists are catalogues rather than libraries; the protocol matrix is global while
    /// a build may implement a subset. See ADR-011.
    /// </summary>
    public sealed class EngineCapabilities
    {
        private readonly HashSet<ProxyProtocol> _protocols;
        private readonly HashSet<TransportKind> _transports;
        private readonly HashSet<SecurityKind> _securityKinds;
        private readonly List<string> _knownLimitations;

        public EngineCapabilities(
            IEnumerable<ProxyProtocol> protocols,
            IEnumerable<TransportKind> transports,
            IEnumerable<SecurityKind> securityKinds,
            ShadowsocksMethodCatalog shadowsocksMethods,
            bool supportsTunInbound,
            CapabilityConfidence confidence,
            IEnumerable<string> knownLimitations = null)
        {
            if (protocols == null) throw new ArgumentNullException("protocols");
            if (transports == null) throw new ArgumentNullException("transports");
            if (securityKinds == null) throw new ArgumentNullException("securityKinds");
            if (shadowsocksMethods == null) throw new ArgumentNullException("shadowsocksMethods");

            // Copied into sets so later changes to the caller's collections cannot alter what this
            // build reports, and duplicates collapse.
            _protocols = new HashSet<ProxyProtocol>(protocols);
            _transports = new HashSet<TransportKind>(transports);
            _securityKinds = new HashSet<SecurityKind>(securityKinds);
            // A null list becomes empty, so KnownLimitations never returns null.
            _knownLimitations = knownLimitations == null
                ? new List<string>()
                : new List<string>(knownLimitations);

            ShadowsocksMethods = shadowsocksMethods;
            SupportsTunInbound = supportsTunInbound;
            Confidence = confidence;
        }

        public ShadowsocksMethodCatalog ShadowsocksMethods { get; private set; }

        public bool SupportsTunInbound { get; private set; }

        public CapabilityConfidence Confidence { get; private set; }

        public IList<string> KnownLimitations
        {
            // Every list getter returns a fresh copy, so callers cannot mutate the capability
            // sets.
            get { return new List<string>(_knownLimitations); }
        }

        public IList<ProxyProtocol> Protocols
        {
            get { return new List<ProxyProtocol>(_protocols); }
        }

        public IList<TransportKind> Transports
        {
            get { return new List<TransportKind>(_transports); }
        }

        public IList<SecurityKind> SecurityKinds
        {
            get { return new List<SecurityKind>(_securityKinds); }
        }

        /// <summary>
        /// Protocol, transport and security support here are deliberately not measured
        /// capability claims, so they are empty and <see cref="CapabilityConfidence.Measured"/>
        /// is claimed only for what Brinoto actually measures: that the archive declares the
        /// tunnel capability the instance will require (ADR-027). Reporting more would let the
        /// generic compatibility layer refuse or, worse, accept protocol routing this engine
        /// was never ordered to perform. See ADR-011.
        /// </summary>
        public static EngineCapabilities CreateForSingBoxTunnel()
        {
            // With Measured confidence but empty sets, the evaluator refuses every profile at the
            // protocol check instead of reporting Unmeasured.
            return new EngineCapabilities(
                new ProxyProtocol[0],
                new TransportKind[0],
                new SecurityKind[0],
                ShadowsocksMethodCatalog.CreateUnmeasured(),
                true,
                CapabilityConfidence.Measured,
                new[]
                {
                    "Used only as a tunnel. Brinoto never routes a protocol through " +
                        "sing-box, so its protocol support is deliberately not measured " +
                        "or offered.",
                    "Cannot read a configuration from standard input, unlike Xray-core. " +
                        "Its configuration is written to a restricted file, which is " +
                        "acceptable only because it carries no credential (ADR-030).",
                    "Its route, resolver, and interface automation (auto_route, " +
                        "auto_redirect, auto_detect_interface) is switched off, because " +
                        "changes made inside the engine would bypass the transaction " +
                        "journal (ADR-029).",
                    "Behaviour on Windows 7 is Unverified: the tunnel driver is embedded " +
                        "in the binary and its signature has not been validated on that " +
                        "platform.",
                });
        }

        /// <summary>
        /// What the Xray-core build at <see cref="Xray.XrayEngine.MeasuredVersion"/> was measured
        /// to carry: the four protocols <see cref="Xray.XrayEngine"/> renders, the transports it
        /// maps to a stream network, and plain, TLS and Reality security. It has no tunnel
        /// inbound; sing-box provides that.
        /// </summary>
        public static EngineCapabilities CreateForXray()
        {
            return new EngineCapabilities(
                new[]
                {
                    ProxyProtocol.Vless,
                    ProxyProtocol.Vmess,
                    ProxyProtocol.Trojan,
                    ProxyProtocol.Shadowsocks,
                },
                new[]
                {
                    TransportKind.Tcp,
                    TransportKind.WebSocket,
                    TransportKind.Grpc,
                    TransportKind.Http2,
                    TransportKind.HttpUpgrade,
                    TransportKind.Kcp,
                },
                // None is listed so that a profile with no security layer is carried rather than
                // refused at the security check.
                new[] { SecurityKind.None, SecurityKind.Tls, SecurityKind.Reality },
                ShadowsocksMethodCatalog.CreateForXray(),
                false,
                CapabilityConfidence.Measured);
        }

        public bool Supports(ProxyProtocol protocol)
        {
            // Membership only; an empty set makes every query false.
            return _protocols.Contains(protocol);
        }

        public bool Supports(TransportKind transport)
        {
            return _transports.Contains(transport);
        }

        public bool Supports(SecurityKind security)
        {
            return _securityKinds.Contains(security);
        }
    }
}
