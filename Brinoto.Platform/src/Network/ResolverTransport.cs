using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Brinoto.Core.Network;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// One probe of a resolver nominee, over one DNS transport.
    /// </summary>
    public sealed class ResolverProbeResult
    {
        public ResolverProbeResult(DnsTransport transport, ResolverProbeOutcome outcome)
        {
            Transport = transport;
            Outcome = outcome;
        }

        public DnsTransport Transport { get; private set; }

        public ResolverProbeOutcome Outcome { get; private set; }

        /// <summary>
        /// Whether the nominee demonstrably answered over this transport: an
        /// answer, a truncated answer and a negative answer all count.
        /// </summary>
        public bool Reached
        {
            get
            {
                // A negative answer still proves the nominee replied over this transport, so it
                // counts as reached.
                return Outcome == ResolverProbeOutcome.Answered
                    || Outcome == ResolverProbeOutcome.AnsweredTruncated
                    || Outcome == ResolverProbeOutcome.NegativeAnswer;
            }
        }

        /// <summary>True when the transport itself is not supported.</summary>
        public bool TransportRefused
        {
            // Kept apart from a plain failure, so a caller can tell an unusable transport from an
            // unreachable nominee.
            get { return Outcome == ResolverProbeOutcome.TransportUnsupported; }
        }
    }

    /// <summary>One exchange for a nominee, with separate deadlines for the setup and the response.</summary>
    public sealed class ResolverProbeRequest
    {
        /// <summary>
        /// Only the resolver is checked. The port and both timeouts are stored exactly as given.
        /// </summary>
        public ResolverProbeRequest(
            NetworkAddress resolver,
            int proxyPort,
            DnsTransport transport,
            TimeSpan setupTimeout,
            TimeSpan responseTimeout)
        {
            if (resolver == null) throw new ArgumentNullException("resolver");
            Resolver = resolver;
            ProxyPort = proxyPort;
            Transport = transport;
            SetupTimeout = setupTimeout;
            ResponseTimeout = responseTimeout;
        }

        public NetworkAddress Resolver { get; private set; }

        /// <summary>The loopback port of the proxy the exchange goes through.</summary>
        public int ProxyPort { get; private set; }

        public DnsTransport Transport { get; private set; }

        /// <summary>The deadline for setting the exchange up.</summary>
        public TimeSpan SetupTimeout { get; private set; }

        /// <summary>The wait for the answer.</summary>
        public TimeSpan ResponseTimeout { get; private set; }

        /// <summary>A budget a whole walk can be held to.</summary>
        public TimeSpan Total
        {
            // Example: 2 s setup plus 3 s response gives a 5 s total.
            get { return SetupTimeout + ResponseTimeout; }
        }
    }
}
