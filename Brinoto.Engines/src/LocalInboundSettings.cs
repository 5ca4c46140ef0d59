using System;
using System.Globalization;
using System.Net;

namespace Brinoto.Engines
{
    /// <summary>
    /// How the engine must listen, because of the platform compatibility matrix (ADR-028).
    ///
    /// A Windows 7 client needs an explicit loopback IPv4 address for its local inbound,
    /// because .NET endpoint discovery on that system can mishandle IPv6 and dual-stack
    /// loopback. The engine is therefore pinned to `127.0.0.1` and is never left to pick a
    /// wildcard bind address. `ListenLocal` is not used. Users are warned that local
    /// software may still reach the inbound.
    ///
    /// This struct carries the facts. Deciding the bind address is the bridge's job: see
    /// `XrayConfigBuilder.LocalHttpListen` and `SingBoxConfigBuilder.LocalHttpListen`, both
    /// of which return <see cref="LoopbackAddress"/>.
    /// </summary>
    public sealed class LocalInboundSettings
    {
        /// <summary>
        /// The only address a local inbound ever binds to (ADR-028).
        /// </summary>
        public static readonly IPAddress LoopbackAddress = IPAddress.Loopback;

        public LocalInboundSettings(int port, bool enableUdp = false)
        {
            // Port zero is rejected, so the engine can never be asked to pick an ephemeral port;
            // the valid range is 1 to 65535.
            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException("port");

            Port = port;
            EnableUdp = enableUdp;
        }

        public int Port { get; private set; }

        /// <summary>
        /// UDP on the inbound. Switched off by default because the feature set does not need
        /// it, and a disproportionate part of the packet-level attack surface lives in UDP.
        /// Turning it on is the responsibility of the caller.
        ///
        /// Per-protocol support is recorded in `ProtocolMatrix` (ADR-011).
        /// </summary>
        public bool EnableUdp { get; private set; }

        /// <summary>
        /// The bind address, always loopback. Platform-independent: every supported version
        /// of Windows binds this without help. What ADR-028 is about is not letting a broken
        /// platform API silently turn it into something else.
        /// </summary>
        public string BindAddress
        {
            // Derived from the fixed loopback field rather than from anything passed in, so no
            // caller can change the bind address.
            get { return LoopbackAddress.ToString(); }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", BindAddress, Port);
        }
    }
}
