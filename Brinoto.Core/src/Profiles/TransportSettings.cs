using System;
using System.Collections.Generic;

namespace Brinoto.Core.Profiles
{
    /// <summary>
    /// The transport a profile uses and the parameters it takes. Fields a transport does not use
    /// stay <c>null</c>.
    /// </summary>
    public sealed class TransportSettings
    {
        public TransportSettings(TransportKind kind)
        {
            Kind = kind;
            // Header names compare without regard to case, as HTTP header names do.
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public TransportKind Kind { get; private set; }

        /// <summary>The request path (WebSocket, HTTP/2, HTTP upgrade).</summary>
        public string Path { get; set; }

        /// <summary>The HTTP host to present, when it differs from the server address.</summary>
        public string Host { get; set; }

        /// <summary>The gRPC service name.</summary>
        public string ServiceName { get; set; }

        /// <summary>The header obfuscation type (TCP, KCP, QUIC), such as <c>none</c> or <c>http</c>.</summary>
        public string HeaderType { get; set; }

        /// <summary>Extra request headers. Never null.</summary>
        public IDictionary<string, string> Headers { get; private set; }
    }
}
