/*
 * Turns a connection plan into an Xray-core JSON configuration and the command line that starts
 * Xray with it. BuildConfiguration first asks Evaluate, which defers to the shared compatibility
 * evaluator over this engine's capability table, and refuses any plan that is not usable.
 * Otherwise it assembles a document with a log section, one local SOCKS inbound and one proxy
 * outbound. The outbound's protocol block, transport and security sections are chosen by switches
 * over the profile. The finished JSON is wrapped in a Secret, because the protocol builders write
 * revealed credentials into it.
 */
using System;
using System.Globalization;
using Brinoto.Core.Profiles;
using Brinoto.Core.Secrets;
using Newtonsoft.Json.Linq;

namespace Brinoto.Engines.Xray
{
    /// <summary>
    /// Xray-core.
    /// </summary>
    /// <remarks>
    /// Xray reads its configuration from standard input, via <c>xray run -c stdin:</c>.
    /// </remarks>
    public sealed class XrayEngine : IProxyEngine
    {
        /// <summary>The Xray-core version these capabilities were measured against.</summary>
        public const string MeasuredVersion = "26.3.27";

        /// <summary>The tag this engine gives its single inbound, so its outbound is unambiguous.</summary>
        public const string SocksInboundTag = "brinoto-socks";

        /// <summary>The tag this engine gives its proxy outbound.</summary>
        public const string ProxyOutboundTag = "brinoto-proxy";

        /// <summary>
        /// Fixed at construction; its ConfigDelivery decides which branch BuildArguments takes.
        /// </summary>
        private readonly EngineDescriptor _descriptor;
        /// <summary>
        /// Built once per engine and used for every Evaluate call, including the one inside
        /// BuildConfiguration.
        /// </summary>
        private readonly EngineCapabilities _capabilities;

        /// <summary>An engine on the default channel at the measured version.</summary>
        public XrayEngine()
            : this(EngineChannel.Standard, MeasuredVersion)
        {
        }

        /// <summary>An engine on an explicit channel and version.</summary>
        public XrayEngine(EngineChannel channel, string version)
        {
            // The delivery is always standard input here, so this engine never needs a file path
            // to start.
            _descriptor = new EngineDescriptor(
                EngineId.Xray,
                "Xray-core",
                version,
                "xray.exe",
                channel,
                ConfigDelivery.StandardInput,
                EngineStopStrategy.Terminate);
            // The capability table does not depend on the channel or version passed in.
            _capabilities = EngineCapabilities.CreateForXray();
        }

        /// <summary>Static identity and launch facts.</summary>
        public EngineDescriptor Descriptor => _descriptor;

        /// <summary>What this engine implements.</summary>
        public EngineCapabilities Capabilities => _capabilities;

        /// <summary>Can this engine implement the given plan.</summary>
        public EngineCompatibilityResult Evaluate(ConnectionPlan plan)
        {
            // Judges the plan only against this engine's capability table; nothing is built or
            // revealed here.
            return EngineCompatibilityEvaluator.Evaluate(plan, _capabilities);
        }

        /// <summary>
        /// <c>run -c stdin:</c> for a standard-input configuration, otherwise <c>run -c &lt;path&gt;</c>.
        /// </summary>
        public string[] BuildArguments(string configFilePath)
        {
            // With standard-input delivery the path argument is ignored, even when it is null or
            // empty.
            if (_descriptor.ConfigDelivery == ConfigDelivery.StandardInput)
            {
                return new[] { "run", "-c", "stdin:" };
            }

            // Only reached for file delivery, where a missing path would start Xray with no
            // configuration to read.
            if (string.IsNullOrEmpty(configFilePath))
            {
                throw new ArgumentException("A configuration file path is required for file delivery.", nameof(configFilePath));
            }

            return new[] { "run", "-c", configFilePath };
        }

        /// <summary>
        /// Build the Xray configuration for a plan: a local SOCKS inbound and one outbound for the profile.
        /// </summary>
        /// <remarks>
        /// The document is returned as a <see cref="Secret"/> because it carries the profile's credentials.
        /// </remarks>
        public EngineConfigDocument BuildConfiguration(ConnectionPlan plan)
        {
            // A null plan fails at once, before evaluation or any credential access.
            if (plan == null) { throw new ArgumentNullException(nameof(plan)); }

            // Evaluation runs before any Reveal call below, so an unusable plan throws without its
            // credentials ever being written into a string.
            EngineCompatibilityResult evaluation = Evaluate(plan);
            // The exception message reuses the evaluation's technical detail, so the refusal
            // reason reaches the caller.
            if (!evaluation.IsUsable)
            {
                throw new EngineConfigurationException(
                    "Xray-core cannot carry this profile: " + evaluation.TechnicalDetail);
            }

            // Exactly one inbound and one outbound, tagged so that the outbound cannot be confused
            // with the inbound.
            JObject root = new JObject
            {
                ["log"] = BuildLog(),
                ["inbounds"] = new JArray { BuildSocksInbound(plan.LocalInbound) },
                ["outbounds"] = new JArray { BuildProxyOutbound(plan.Profile, plan.DialAddress) }
            };

            // Compact output; its character count is what the summary reports.
            string json = root.ToString(Newtonsoft.Json.Formatting.None);
            // The returned summary is built from the plan's shape and the length only, never from
            // the JSON itself, so it carries no credential.
            return new EngineConfigDocument(new Secret(json), _descriptor.ConfigDelivery,
                "xray-config.json", BuildSafeSummary(plan, json.Length));
        }

        private static JObject BuildLog()
        {
            // Limits Xray's own output to warnings and errors.
            return new JObject { ["loglevel"] = "warning" };
        }

        /// <summary>
        /// The local SOCKS listener clients connect to; address, port and UDP switch come straight
        /// from the plan's inbound settings.
        /// </summary>
        private static JObject BuildSocksInbound(LocalInboundSettings inbound)
        {
            JObject settings = new JObject();
            settings["udp"] = inbound.EnableUdp;
            // The listener asks for no username or password, so access is governed only by the
            // bind address.
            settings["auth"] = "noauth";

            JObject result = new JObject();
            result["tag"] = SocksInboundTag;
            result["protocol"] = "socks";
            result["listen"] = inbound.BindAddress;
            result["port"] = inbound.Port;
            result["settings"] = settings;
            return result;
        }

        /// <summary>
        /// Chooses the protocol block by the profile's protocol and attaches transport and security
        /// settings when there are any.
        /// </summary>
        private static JObject BuildProxyOutbound(Profile profile, string dialAddress)
        {
            JObject outbound = new JObject();
            outbound["tag"] = ProxyOutboundTag;

            switch (profile.Protocol)
            {
                case ProxyProtocol.Vless:
                    outbound["protocol"] = "vless";
                    outbound["settings"] = BuildVlessSettings(profile, dialAddress);
                    break;
                case ProxyProtocol.Vmess:
                    outbound["protocol"] = "vmess";
                    outbound["settings"] = BuildVmessSettings(profile, dialAddress);
                    break;
                case ProxyProtocol.Trojan:
                    outbound["protocol"] = "trojan";
                    outbound["settings"] = BuildTrojanSettings(profile, dialAddress);
                    break;
                case ProxyProtocol.Shadowsocks:
                    outbound["protocol"] = "shadowsocks";
                    outbound["settings"] = BuildShadowsocksSettings(profile, dialAddress);
                    break;
                // Any protocol without a case here is refused, even if evaluation let it through.
                default:
                    throw new EngineConfigurationException(
                        "Unsupported protocol for Xray-core: " + profile.Protocol.ToString());
            }

            // A null result means neither transport nor security produced a field, and
            // streamSettings is then left out altogether.
            JObject stream = BuildStreamSettings(profile);
            if (stream != null)
            {
                outbound["streamSettings"] = stream;
            }

            return outbound;
        }

        /// <summary>
        /// Xray's VLESS shape: a vnext list holding one server with one user; the address is the
        /// plan's dial address while the port comes from the profile endpoint.
        /// </summary>
        private static JObject BuildVlessSettings(Profile profile, string dialAddress)
        {
            JObject user = new JObject();
            user["id"] = profile.Credentials.UserId.Reveal();
            // VLESS itself carries no payload encryption, so Xray requires this to be "none".
            user["encryption"] = "none";
            // Flow is written only when the profile names one; an empty flow leaves the key out.
            if (!string.IsNullOrEmpty(profile.Credentials.Flow))
            {
                user["flow"] = profile.Credentials.Flow;
            }

            JObject server = new JObject();
            server["address"] = dialAddress;
            server["port"] = profile.Endpoint.Port;
            server["users"] = new JArray { user };

            JObject settings = new JObject();
            settings["vnext"] = new JArray { server };
            return settings;
        }

        private static JObject BuildVmessSettings(Profile profile, string dialAddress)
        {
            JObject user = new JObject();
            user["id"] = profile.Credentials.UserId.Reveal();
            // alterId is copied unchanged from the credentials.
            user["alterId"] = profile.Credentials.AlterId;
            // "auto" lets Xray pick the VMess cipher itself.
            user["security"] = "auto";

            JObject server = new JObject();
            server["address"] = dialAddress;
            server["port"] = profile.Endpoint.Port;
            server["users"] = new JArray { user };

            JObject settings = new JObject();
            settings["vnext"] = new JArray { server };
            return settings;
        }

        /// <summary>
        /// Trojan and Shadowsocks use a flat servers list, unlike the vnext shape of VLESS and
        /// VMess.
        /// </summary>
        private static JObject BuildTrojanSettings(Profile profile, string dialAddress)
        {
            JObject server = new JObject();
            server["address"] = dialAddress;
            server["port"] = profile.Endpoint.Port;
            // The only credential Trojan needs; revealed here, so it lives only inside the
            // returned Secret.
            server["password"] = profile.Credentials.Password.Reveal();

            JObject settings = new JObject();
            settings["servers"] = new JArray { server };
            return settings;
        }

        private static JObject BuildShadowsocksSettings(Profile profile, string dialAddress)
        {
            JObject server = new JObject();
            server["address"] = dialAddress;
            server["port"] = profile.Endpoint.Port;
            // The method string is passed through untouched; whether it is acceptable was settled
            // by the earlier evaluation.
            server["method"] = profile.Credentials.EncryptionMethod;
            server["password"] = profile.Credentials.Password.Reveal();

            JObject settings = new JObject();
            settings["servers"] = new JArray { server };
            return settings;
        }

        private static JObject BuildStreamSettings(Profile profile)
        {
            JObject stream = new JObject();
            // Tracks whether anything was written, so an empty object is never emitted.
            bool anyField = false;

            // A mapped kind alone counts as content: TCP with no security yields just
            // {"network":"tcp"}, not null.
            string network = MapTransport(profile.Transport.Kind);
            if (network != null)
            {
                stream["network"] = network;
                anyField = true;
            }

            // Kinds not listed here, such as TCP and KCP, get a network name but no per-transport
            // settings.
            switch (profile.Transport.Kind)
            {
                case TransportKind.WebSocket:
                    stream["wsSettings"] = BuildWebSocketSettings(profile.Transport);
                    anyField = true;
                    break;
                case TransportKind.Grpc:
                    stream["grpcSettings"] = BuildGrpcSettings(profile.Transport);
                    anyField = true;
                    break;
                case TransportKind.Http2:
                    stream["httpSettings"] = BuildHttpSettings(profile.Transport);
                    anyField = true;
                    break;
                // HTTPUpgrade takes the same path-and-host shape as WebSocket, so the same builder
                // is reused.
                case TransportKind.HttpUpgrade:
                    stream["httpupgradeSettings"] = BuildWebSocketSettings(profile.Transport);
                    anyField = true;
                    break;
            }

            // Any security kind not listed adds nothing here.
            switch (profile.Security.Kind)
            {
                case SecurityKind.Tls:
                    stream["security"] = "tls";
                    stream["tlsSettings"] = BuildTlsSettings(profile);
                    anyField = true;
                    break;
                case SecurityKind.Reality:
                    stream["security"] = "reality";
                    stream["realitySettings"] = BuildRealitySettings(profile);
                    anyField = true;
                    break;
            }

            // Example: a transport kind MapTransport does not know, with no TLS or REALITY, leaves
            // anyField false and returns null.
            return anyField ? stream : null;
        }

        /// <summary>
        /// Translates the transport kind into Xray's network name; null means no network key is
        /// written.
        /// </summary>
        private static string MapTransport(TransportKind kind)
        {
            switch (kind)
            {
                case TransportKind.Tcp: return "tcp";
                case TransportKind.WebSocket: return "ws";
                case TransportKind.Grpc: return "grpc";
                case TransportKind.Http2: return "http";
                case TransportKind.HttpUpgrade: return "httpupgrade";
                case TransportKind.Kcp: return "kcp";
                default: return null;
            }
        }

        private static JObject BuildWebSocketSettings(TransportSettings transport)
        {
            JObject settings = new JObject();
            // An empty or null path becomes "/", and Host is added only when set.
            settings["path"] = string.IsNullOrEmpty(transport.Path) ? "/" : transport.Path;
            if (!string.IsNullOrEmpty(transport.Host))
            {
                settings["host"] = transport.Host;
            }

            return settings;
        }

        private static JObject BuildGrpcSettings(TransportSettings transport)
        {
            JObject settings = new JObject();
            // A null service name is written as an empty string rather than left out.
            settings["serviceName"] = transport.ServiceName ?? string.Empty;
            return settings;
        }

        private static JObject BuildHttpSettings(TransportSettings transport)
        {
            JObject settings = new JObject();
            if (!string.IsNullOrEmpty(transport.Path))
            {
                settings["path"] = transport.Path;
            }

            if (!string.IsNullOrEmpty(transport.Host))
            {
                // Xray's HTTP/2 settings take hosts as a list, so the single host is wrapped in an
                // array.
                settings["host"] = new JArray { transport.Host };
            }

            return settings;
        }

        private static JObject BuildTlsSettings(Profile profile)
        {
            JObject tls = new JObject();
            // Without an explicit server name, the endpoint's host name is used for the TLS name.
            tls["serverName"] = string.IsNullOrEmpty(profile.Security.ServerName)
                ? profile.Endpoint.Host
                : profile.Security.ServerName;
            // Certificate verification is never switched off by this builder.
            tls["allowInsecure"] = false;

            if (!string.IsNullOrEmpty(profile.Security.ClientFingerprint))
            {
                tls["fingerprint"] = profile.Security.ClientFingerprint;
            }

            // ALPN is written only when at least one protocol is listed; otherwise Xray uses its
            // own default.
            if (profile.Security.AlpnProtocols.Count > 0)
            {
                JArray alpn = new JArray();
                foreach (string protocol in profile.Security.AlpnProtocols)
                {
                    alpn.Add(protocol);
                }

                tls["alpn"] = alpn;
            }

            return tls;
        }

        private static JObject BuildRealitySettings(Profile profile)
        {
            JObject reality = new JObject();
            reality["serverName"] = string.IsNullOrEmpty(profile.Security.ServerName)
                ? profile.Endpoint.Host
                : profile.Security.ServerName;
            // Missing REALITY values become empty strings, so each key is always present.
            reality["publicKey"] = profile.Security.RealityPublicKey ?? string.Empty;
            reality["shortId"] = profile.Security.RealityShortId ?? string.Empty;
            reality["spiderX"] = profile.Security.RealitySpiderX ?? string.Empty;
            // REALITY always carries a fingerprint; "chrome" is used when the profile names none.
            reality["fingerprint"] = string.IsNullOrEmpty(profile.Security.ClientFingerprint)
                ? "chrome"
                : profile.Security.ClientFingerprint;
            return reality;
        }

        /// <summary>
        /// Builds the one-line summary from the plan's own shape description and the JSON length.
        /// </summary>
        private static string BuildSafeSummary(ConnectionPlan plan, int length)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "xray config for {0}, {1} bytes, delivered on stdin", plan.DescribeShape(), length);
        }
    }
}
