using System;
using System.Globalization;
using Brinoto.Core.Profiles;
using Brinoto.Core.Secrets;
using Newtonsoft.Json.Linq;

namespace Brinoto.Engines.SingBox
{
    /// <summary>
    /// sing-box, used here for TUN duties only.
    /// </summary>
    /// <remarks>
    /// This class deliberately does NOT implement <see cref="IProxyEngine"/>: sing-box cannot read its
    /// configuration from standard input, so it is always started against a configuration file, and the
    /// document it receives carries no credentials.
    /// </remarks>
    public sealed class SingBoxTunnelEngine
    {
        /// <summary>The sing-box version these capabilities were measured against.</summary>
        public const string MeasuredVersion = "1.13.18";

        /// <summary>Tag of the TUN inbound, so the proxy outbound is distinguishable from it.</summary>
        public const string TunInboundTag = "brinoto-tun";

        /// <summary>Tag of the proxy outbound the TUN traffic is forced through.</summary>
        public const string ProxyOutboundTag = "brinoto-proxy";

        /// <summary>The file name the tunnel configuration is delivered under.</summary>
        public const string ConfigFileName = "tunnel.json";

        /// <summary>
        /// No capabilities object is held because this class is not judged against connection
        /// plans.
        /// </summary>
        private readonly EngineDescriptor _descriptor;

        /// <summary>An engine on the default channel at the measured version.</summary>
        public SingBoxTunnelEngine()
            : this(EngineChannel.Standard, MeasuredVersion)
        {
        }

        /// <summary>An engine on an explicit channel and version.</summary>
        public SingBoxTunnelEngine(EngineChannel channel, string version)
        {
            _descriptor = new EngineDescriptor(
                EngineId.SingBox,
                "sing-box",
                version,
                "sing-box.exe",
                channel,
                ConfigDelivery.TemporaryFile,
                EngineStopStrategy.Terminate);
        }

        /// <summary>Static identity and launch facts.</summary>
        public EngineDescriptor Descriptor => _descriptor;

        /// <summary>
        /// Build the TUN configuration: one <c>tun</c> inbound forced through one SOCKS outbound to the
        /// local listener.
        /// </summary>
        /// <remarks>
        /// The returned document carries no credentials, but it is still returned as a <see cref="Secret"/>:
        /// no caller may assume that without reading it.
        /// </remarks>
        public EngineConfigDocument BuildConfiguration(TunnelSettings settings)
        {
            if (settings == null) { throw new ArgumentNullException(nameof(settings)); }
            // Validation runs before any JSON is built, so invalid settings never produce a
            // document.
            settings.Validate();

            JObject root = new JObject
            {
                ["log"] = BuildLog(),
                ["inbounds"] = new JArray { BuildTunInbound(settings) },
                ["outbounds"] = new JArray { BuildProxyOutbound(settings) }
            };

            string json = root.ToString(Newtonsoft.Json.Formatting.None);
            // The delivery is always a temporary file regardless of the descriptor, matching
            // BuildArguments.
            return new EngineConfigDocument(new Secret(json), ConfigDelivery.TemporaryFile,
                ConfigFileName, DescribeShape(settings));
        }

        /// <summary>sing-box's only configuration path.</summary>
        public string[] BuildArguments(string configFilePath)
        {
            // An empty path is refused because this engine has no standard-input form.
            if (string.IsNullOrEmpty(configFilePath))
            {
                throw new EngineConfigurationException(
                    "sing-box has no way to read a configuration from standard input, so it cannot be " +
                    "started without a configuration file path.");
            }

            return new[] { "run", "-c", configFilePath };
        }

        /// <summary>A one-line shape account: never contains anything secret, so it is safe to log.</summary>
        public static string DescribeShape(TunnelSettings settings)
        {
            if (settings == null) { throw new ArgumentNullException(nameof(settings)); }

            // The SOCKS target address is written as a literal here and must match the outbound's
            // server value.
            return string.Format(CultureInfo.InvariantCulture,
                "tun interface={0} address={1} mtu={2} stack={3} -> socks 127.0.0.1:{4}",
                settings.InterfaceName, settings.Ipv4Prefix, settings.Mtu, StackName(settings.Stack),
                settings.LocalProxyPort);
        }

        private static JObject BuildLog()
        {
            return new JObject
            {
                ["level"] = "warn",
                ["timestamp"] = false
            };
        }

        private static JObject BuildTunInbound(TunnelSettings settings)
        {
            JArray addresses = new JArray();
            addresses.Add(settings.Ipv4Prefix);
            // An empty or null IPv6 prefix leaves an IPv4-only address list.
            if (!string.IsNullOrEmpty(settings.Ipv6Prefix))
            {
                addresses.Add(settings.Ipv6Prefix);
            }

            // Automatic routing and redirection are all off, so sing-box adds no routes of its
            // own; traffic reaches the adapter only through routes set elsewhere.
            return new JObject
            {
                ["type"] = "tun",
                ["tag"] = TunInboundTag,
                ["interface_name"] = settings.InterfaceName,
                ["address"] = addresses,
                ["mtu"] = settings.Mtu,
                ["auto_route"] = false,
                ["strict_route"] = false,
                ["auto_redirect"] = false,
                ["stack"] = StackName(settings.Stack)
            };
        }

        private static JObject BuildProxyOutbound(TunnelSettings settings)
        {
            // SOCKS5 to the local listener.
            return new JObject
            {
                ["type"] = "socks",
                ["tag"] = ProxyOutboundTag,
                ["server"] = "127.0.0.1",
                ["server_port"] = settings.LocalProxyPort,
                ["version"] = "5"
            };
        }

        private static string StackName(TunnelStack stack)
        {
            switch (stack)
            {
                case TunnelStack.Gvisor: return "gvisor";
                case TunnelStack.Mixed: return "mixed";
                // Any unrecognised stack value falls back to the system stack.
                default: return "system";
            }
        }
    }
}
