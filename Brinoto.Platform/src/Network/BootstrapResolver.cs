using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Core.Network;
using AddressFamily = Brinoto.Core.Network.AddressFamily;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// The outcome of turning the configured first-hop host into addresses for the platform's own outbound
    /// connection.
    /// </summary>
    public sealed class BootstrapResolution
    {
        private readonly List<NetworkAddress> _addresses = new List<NetworkAddress>();

        /// <summary>
        /// Creates a resolution that has not found anything yet.
        /// </summary>
        /// <param name="host">The host that was asked about.</param>
        public BootstrapResolution(string host)
        {
            // A null host is kept as empty so Host is never null.
            Host = host ?? string.Empty;
        }

        /// <summary>
        /// The host that was asked about.
        /// </summary>
        public string Host { get; private set; }

        /// <summary>
        /// Whether the host was an address already, so that no name service was needed at all.
        /// </summary>
        public bool WasLiteral { get; set; }

        /// <summary>
        /// The addresses found, in the order the name service returned them, with anything that cannot carry
        /// the platform's tunnels removed.
        /// </summary>
        public IList<NetworkAddress> Addresses
        {
            get { return _addresses; }
        }

        /// <summary>
        /// Whether at least one usable address was found.
        /// </summary>
        public bool Succeeded
        {
            get { return _addresses.Count > 0; }
        }

        /// <summary>
        /// The address to start with: an IPv4 one where there is one, otherwise the first one found.
        /// </summary>
        public NetworkAddress Preferred
        {
            get
            {
                for (int i = 0; i < _addresses.Count; i++)
                {
                    // IPv4 is preferred; the order among remaining addresses is the name
                    // service's.
                    if (_addresses[i].Family == AddressFamily.Ipv4)
                    {
                        return _addresses[i];
                    }
                }

                return _addresses.Count > 0 ? _addresses[0] : null;
            }
        }
    }

    /// <summary>
    /// Resolves the host the platform dials out to.
    /// </summary>
    /// <remarks>
    /// Resolution runs off the calling thread with a deadline, so that a name service that does not answer
    /// cannot hold the caller. The lookup itself uses the synchronous <see cref="Dns.GetHostAddresses(string)"/>,
    /// whose own timeout depends on the machine's configuration and is not acted on here.
    /// </remarks>
    public sealed class BootstrapResolver
    {
        /// <summary>
        /// The ceiling on addresses kept from one answer.
        /// </summary>
        public const int MaximumAddresses = 8;

        private readonly Func<string, IPAddress[]> _lookup;

        /// <summary>
        /// Creates a resolver backed by the machine's own name resolution.
        /// </summary>
        public BootstrapResolver()
            : this(delegate(string host)
            {
                return Dns.GetHostAddresses(host);
            })
        {
        }

        /// <summary>
        /// Creates a resolver backed by the given lookup.
        /// </summary>
        /// <param name="lookup">The lookup to use.</param>
        public BootstrapResolver(Func<string, IPAddress[]> lookup)
        {
            if (lookup == null)
            {
                throw new ArgumentNullException("lookup");
            }

            _lookup = lookup;
        }

        /// <summary>
        /// Resolves the host, or returns no addresses when nothing usable was found or the lookup did not
        /// finish in time.
        /// </summary>
        /// <param name="host">The configured host: a name, an IPv4 address, or an IPv6 one.</param>
        /// <param name="timeout">How long to wait for the lookup.</param>
        /// <param name="cancellationToken">Cancels the wait; the lookup itself is allowed to finish in the
        /// background and its answer is discarded.</param>
        /// <returns>The addresses found, in the order the name service gave them. Empty rather than an
        /// exception when nothing came back.</returns>
        public async Task<BootstrapResolution> ResolveAsync(string host, TimeSpan timeout, CancellationToken cancellationToken)
        {
            BootstrapResolution resolution = new BootstrapResolution(host);
            // A null or empty host gives an empty, unsuccessful resolution without a lookup.
            if (string.IsNullOrEmpty(host))
            {
                return resolution;
            }

            NetworkAddress literal;
            if (NetworkAddress.TryParse(host, out literal))
            {
                // An address already answers the question the lookup would be asked.
                resolution.WasLiteral = true;
                // A literal address is returned as given, without the tunnel-routability filter
                // applied to looked-up answers.
                resolution.Addresses.Add(literal);
                return resolution;
            }

            IPAddress[] answer = await LookupAsync(host, timeout, cancellationToken).ConfigureAwait(false);
            if (answer == null)
            {
                return resolution;
            }

            // A zone can answer with the same address twice.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < answer.Length; i++)
            {
                // At most MaximumAddresses usable addresses are kept; with 10 distinct answers
                // only the first 8 survive.
                if (resolution.Addresses.Count >= MaximumAddresses)
                {
                    break;
                }

                NetworkAddress address;
                // Answers that NetworkAddress cannot parse are skipped rather than failing the
                // whole resolution.
                if (!NetworkAddress.TryParse(answer[i].ToString(), out address))
                {
                    continue;
                }

                // Duplicates are found by the canonical text form, so two spellings of one address
                // count once.
                if (address.IsUnroutableForTunnel || !seen.Add(address.Canonical))
                {
                    continue;
                }

                resolution.Addresses.Add(address);
            }

            return resolution;
        }

        private async Task<IPAddress[]> LookupAsync(string host, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // The lookup runs on the thread pool with no token, because the synchronous call
            // cannot observe one anyway.
            Task<IPAddress[]> work = Task.Factory.StartNew(
                delegate
                {
                    return _lookup(host);
                },
                CancellationToken.None,
                TaskCreationOptions.DenyChildAttach,
                TaskScheduler.Default);

            using (CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                Task delay = Task.Delay(timeout, cancellation.Token);
                Task finished = await Task.WhenAny(work, delay).ConfigureAwait(false);
                if (!ReferenceEquals(finished, work))
                {
                    // Timed out or cancelled: a synchronous lookup cannot be abandoned, so it is left to
                    // finish on its own.
                    return null;
                }

                // Cancelling the linked source stops the pending delay once the lookup has won.
                cancellation.Cancel();
            }

            try
            {
                // Lookup failures become null, which the caller treats as no addresses.
                return await work.ConfigureAwait(false);
            }
            catch (SocketException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
