using System.Globalization;

namespace Brinoto.Engines.SingBox
{
    /// <summary>How sing-box processes IP packets arriving on the TUN interface.</summary>
    public enum TunnelStack
    {
        /// <summary>The operating system's own IP stack.</summary>
        System = 0,

        /// <summary>An application-level network stack in userspace.</summary>
        Gvisor = 1,

        /// <summary>TCP through the system stack, UDP through gvisor.</summary>
        Mixed = 2
    }

    /// <summary>
    /// The network identity of a tunnel: interface name, addresses, MTU, stack and the local proxy port.
    /// </summary>
    /// <remarks>
    /// Contains only addresses, names and limits, so it is safe to log. It deliberately has no route and
    /// no gateway.
    /// </remarks>
    public sealed class TunnelSettings
    {
        /// <summary>The interface's IPv4 /30, taken from the shared address space (RFC 6598).</summary>
        public const string DefaultIpv4Prefix = "100.87.0.1/30";

        /// <summary>The address part of <see cref="DefaultIpv4Prefix"/>.</summary>
        public const string DefaultIpv4Address = "100.87.0.1";

        /// <summary>Default maximum transmission unit.</summary>
        public const int DefaultMtu = 1420;

        /// <summary>Default adapter name.</summary>
        public const string DefaultInterfaceName = "Brinoto";

        /// <summary>Create settings with the defaults.</summary>
        public TunnelSettings()
        {
            // The local proxy port is left at zero here, so Validate fails until a caller sets it.
            InterfaceName = DefaultInterfaceName;
            Ipv4Prefix = DefaultIpv4Prefix;
            Mtu = DefaultMtu;
            Stack = TunnelStack.System;
        }

        /// <summary>Adapter name in Windows.</summary>
        public string InterfaceName { get; set; }

        /// <summary>The tunnel's IPv4 address in CIDR form.</summary>
        public string Ipv4Prefix { get; set; }

        /// <summary>Optional IPv6 address in CIDR form; empty for an IPv4-only tunnel.</summary>
        public string Ipv6Prefix { get; set; }

        /// <summary>Maximum transmission unit.</summary>
        public int Mtu { get; set; }

        /// <summary>System, gVisor or mixed address stack.</summary>
        public TunnelStack Stack { get; set; }

        /// <summary>
        /// Port of the local proxy the tunnel forwards to. Validated, but not defaulted, because that port
        /// is allocated per connection rather than fixed.
        /// </summary>
        public int LocalProxyPort { get; set; }

        /// <summary>
        /// Validate before anything is rendered, so a malformed name or impossible MTU fails here and is
        /// easy to attribute rather than surfacing as a sing-box refusal.
        /// </summary>
        public void Validate()
        {
            // The limit is 40 characters; a null name is rejected together with an empty one.
            if (string.IsNullOrEmpty(InterfaceName) || InterfaceName.Length > 40)
            {
                throw new EngineConfigurationException(
                    "The tunnel interface name is empty or longer than Windows accepts.");
            }

            // Only ASCII letters, digits, dash and underscore are accepted, so spaces and
            // non-ASCII letters fail.
            for (int i = 0; i < InterfaceName.Length; i++)
            {
                char c = InterfaceName[i];
                bool isDigit = c >= '0' && c <= '9';
                bool isUpper = c >= 'A' && c <= 'Z';
                bool isLower = c >= 'a' && c <= 'z';
                bool isSeparator = c == '-' || c == '_';
                if (!(isDigit || isUpper || isLower || isSeparator))
                {
                    throw new EngineConfigurationException(
                        "The tunnel interface name may contain only letters, digits, dash, and underscore.");
                }
            }

            // The accepted range is 576 to 9000 inclusive; the default 1420 lies inside it.
            if (Mtu < 576 || Mtu > 9000)
            {
                throw new EngineConfigurationException(string.Format(CultureInfo.InvariantCulture,
                    "A tunnel maximum transmission unit of {0} is outside the workable range.", Mtu));
            }

            // Zero, the value left unset by the constructor, fails this check.
            if (LocalProxyPort < 1 || LocalProxyPort > 65535)
            {
                throw new EngineConfigurationException(
                    "The tunnel needs the port of a local proxy listener to send traffic to.");
            }

            // Only presence is checked; the prefix's CIDR format is not parsed here.
            if (string.IsNullOrEmpty(Ipv4Prefix))
            {
                throw new EngineConfigurationException("The tunnel needs an IPv4 address.");
            }
        }
    }
}
