/*
 * Asks a DNS resolver one question through a SOCKS5 relay on the loopback address at the request's
 * port, over TCP or UDP, and reduces whatever happens to a ResolverProbeResult. AskAsync checks
 * the port, links a timer to the caller's token and hands off to OverTcpAsync or OverUdpAsync.
 * Both greet the relay with no authentication, then issue either a CONNECT to the resolver's port
 * 53 or a UDP ASSOCIATE. Once the relay accepts, the same timer is re-armed with the response
 * timeout, so setup and response each get their own budget on one token. The question carries a
 * random identifier that the reply must match, and each socket is closed by a cancellation
 * registration, so a pending connect, read or receive ends when the timer fires.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Core.Network;
using AddressFamily = Brinoto.Core.Network.AddressFamily;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Reaches a resolver through the running profile's SOCKS relay, the way a
    /// program that cannot be pointed at a different DNS server still gets
    /// there.
    /// </summary>
    public sealed class SocksResolverProbe : IResolverProbe
    {
        /// <summary>
        /// Shared generator for DNS message identifiers, read only by NextIdentifier; a random
        /// identifier is what ties a reply to the query that produced it.
        /// </summary>
        private static readonly RNGCryptoServiceProvider Random = new RNGCryptoServiceProvider();

        /// <summary>
        /// The relay is always reached on IPv4 loopback; only the port comes from the request.
        /// </summary>
        private const string ProxyHost = "127.0.0.1";

        public async Task<ResolverProbeResult> AskAsync(ResolverProbeRequest request, CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            // A port outside 1..65535 cannot be connected to, so the result is Unreachable before
            // any socket is opened; for example, a ProxyPort of 0 yields Unreachable for the
            // request's transport.
            if (request.ProxyPort < 1 || request.ProxyPort > 65535)
            {
                return new ResolverProbeResult(request.Transport, ResolverProbeOutcome.Unreachable);
            }

            // The linked source cancels on either the caller's token or its own timer;
            // OverTcpAsync and OverUdpAsync call CancelAfter on it again after setup, which
            // replaces the setup deadline with the response deadline.
            using (var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // This first deadline covers connecting, the greeting and the SOCKS command.
                timer.CancelAfter(request.SetupTimeout);
                try
                {
                    return request.Transport == DnsTransport.Udp
                        ? await OverUdpAsync(request, timer).ConfigureAwait(false)
                        : await OverTcpAsync(request, timer).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation by the timer or by the caller lands here, and so does the
                    // failure a pending socket operation raises when the registered Close runs
                    // under it; each of these exception types is reported as NoAnswer rather than
                    // thrown.
                    return new ResolverProbeResult(request.Transport, ResolverProbeOutcome.NoAnswer);
                }
                catch (SocketException)
                {
                    return new ResolverProbeResult(request.Transport, ResolverProbeOutcome.NoAnswer);
                }
                catch (System.IO.IOException)
                {
                    return new ResolverProbeResult(request.Transport, ResolverProbeOutcome.NoAnswer);
                }
                catch (ObjectDisposedException)
                {
                    return new ResolverProbeResult(request.Transport, ResolverProbeOutcome.NoAnswer);
                }
                catch (NullReferenceException)
                {
                    return new ResolverProbeResult(request.Transport, ResolverProbeOutcome.NoAnswer);
                }
            }
        }

        private static ushort NextIdentifier()
        {
            var bytes = new byte[2];
            Random.GetBytes(bytes);
            // Two random bytes form the identifier big-endian; for example, 0x12 and 0x34 give
            // 0x1234.
            return (ushort)((bytes[0] << 8) | bytes[1]);
        }

        // ---------------------------------------------------------------------
        // TCP: the relay is joined to the resolver as a plain stream, and the
        // question is asked exactly the way real TCP DNS asks it.
        // ---------------------------------------------------------------------
        private static async Task<ResolverProbeResult> OverTcpAsync(
            ResolverProbeRequest request, CancellationTokenSource timer)
        {
            var cancellationToken = timer.Token;
            // The registration closes the client when the token fires, which is how ConnectAsync,
            // which takes no token, is cut short.
            using (var client = new TcpClient { NoDelay = true })
            using (cancellationToken.Register(client.Close))
            {
                await client.ConnectAsync(ProxyHost, request.ProxyPort).ConfigureAwait(false);
                var stream = client.GetStream();

                // A relay that will not accept the no-authentication method leaves no path to the
                // resolver, so the result is Unreachable.
                if (!await GreetAsync(stream, cancellationToken).ConfigureAwait(false))
                {
                    return Tcp(ResolverProbeOutcome.Unreachable);
                }
                // After a successful CONNECT to port 53, the stream carries bytes directly to and
                // from the resolver.
                var reply = await CommandAsync(
                    stream, SocksCommand.Connect, request.Resolver, 53, cancellationToken).ConfigureAwait(false);
                if (!reply.Succeeded)
                {
                    return Tcp(ResolverProbeOutcome.Unreachable);
                }

                // From here on only the response timeout applies; CancelAfter reschedules the same
                // source, which restarts the clock.
                timer.CancelAfter(request.ResponseTimeout);
                return await AskOverStreamAsync(stream, cancellationToken).ConfigureAwait(false);
            }
        }

        private static async Task<ResolverProbeResult> AskOverStreamAsync(NetworkStream stream, CancellationToken cancellationToken)
        {
            var identifier = NextIdentifier();
            var query = DnsMessage.CreateQuery(identifier);
            // TCP DNS prefixes each message with its length as two big-endian bytes; for example,
            // a 300-byte query gets the prefix 0x01 0x2C.
            var framed = new byte[2 + query.Length];
            framed[0] = (byte)(query.Length >> 8);
            framed[1] = (byte)query.Length;
            Buffer.BlockCopy(query, 0, framed, 2, query.Length);
            await stream.WriteAsync(framed, 0, framed.Length, cancellationToken).ConfigureAwait(false);

            var lengthBytes = await ReadExactlyAsync(stream, 2, cancellationToken).ConfigureAwait(false);
            // The stream ended before any length arrived, so the resolver gave nothing back.
            if (lengthBytes == null)
            {
                return Tcp(ResolverProbeOutcome.NoAnswer);
            }
            var size = (lengthBytes[0] << 8) | lengthBytes[1];
            // 12 bytes is the size of a DNS header and the least a reply can be; lengths above
            // 4096 are refused as Malformed before a buffer of that size is allocated.
            if (size < 12 || size > 4096)
            {
                return Tcp(ResolverProbeOutcome.Malformed);
            }
            var response = await ReadExactlyAsync(stream, size, cancellationToken).ConfigureAwait(false);
            // A length was promised but the stream ended early, which counts as Malformed rather
            // than NoAnswer.
            if (response == null)
            {
                return Tcp(ResolverProbeOutcome.Malformed);
            }
            // DnsMessage.Read checks the reply against the identifier and Interpret maps its
            // verdict, so on TCP a wrong identifier ends as Malformed instead of being waited
            // past.
            return Tcp(Interpret(DnsMessage.Read(response, 0, size, identifier)));
        }

        // ---------------------------------------------------------------------
        // UDP: the relay is asked for a UDP association, and the question is
        // sent to it wrapped in a SOCKS5 datagram header.
        // ---------------------------------------------------------------------
        private static async Task<ResolverProbeResult> OverUdpAsync(
            ResolverProbeRequest request, CancellationTokenSource timer)
        {
            var cancellationToken = timer.Token;
            using (var control = new TcpClient { NoDelay = true })
            using (cancellationToken.Register(control.Close))
            {
                await control.ConnectAsync(ProxyHost, request.ProxyPort).ConfigureAwait(false);
                var stream = control.GetStream();

                if (!await GreetAsync(stream, cancellationToken).ConfigureAwait(false))
                {
                    return Udp(ResolverProbeOutcome.Unreachable);
                }
                // UDP ASSOCIATE with the IPv4 unspecified address and port 0 does not tell the
                // relay in advance where datagrams will come from.
                var association = await CommandAsync(
                    stream, SocksCommand.UdpAssociate, NetworkAddress.Unspecified(AddressFamily.Ipv4), 0, cancellationToken)
                    .ConfigureAwait(false);
                if (!association.Succeeded)
                {
                    // The greeting already succeeded here, so a refused association means the
                    // relay does not offer UDP, not that it is unreachable.
                    return Udp(ResolverProbeOutcome.TransportUnsupported);
                }

                // The relay may name the endpoint it will accept datagrams on. An
                // unspecified address means loopback; a reply that names anywhere
                // but loopback is not believed, and the transport counts as
                // unsupported.
                var relay = RelayEndpoint(association, request.ProxyPort);
                if (relay == null)
                {
                    return Udp(ResolverProbeOutcome.TransportUnsupported);
                }

                // The control connection stays open inside its using block until
                // ExchangeDatagramAsync returns; a SOCKS5 UDP association lasts only as long as
                // that TCP connection does.
                timer.CancelAfter(request.ResponseTimeout);
                return await ExchangeDatagramAsync(relay, request.Resolver, cancellationToken).ConfigureAwait(false);
            }
        }

        private static IPEndPoint RelayEndpoint(SocksReply reply, int proxyPort)
        {
            var port = reply.Port == 0 ? proxyPort : reply.Port;
            // A null address comes from a reply that named its bound address by domain name, which
            // CommandAsync reads past without keeping.
            if (reply.Address == null || reply.Address.IsUnspecified)
            {
                return new IPEndPoint(IPAddress.Loopback, port);
            }
            IPAddress address;
            // Canonical text that does not parse back into an IPAddress gives null, and so
            // TransportUnsupported.
            if (!IPAddress.TryParse(reply.Address.Canonical, out address))
            {
                return null;
            }
            return IPAddress.IsLoopback(address) ? new IPEndPoint(address, port) : null;
        }

        private static async Task<ResolverProbeResult> ExchangeDatagramAsync(
            IPEndPoint relay, NetworkAddress resolver, CancellationToken cancellationToken)
        {
            // Bound to loopback on an ephemeral port, because the relay is only ever accepted on
            // loopback.
            using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (cancellationToken.Register(socket.Close))
            {
                var identifier = NextIdentifier();
                // Wrap puts the SOCKS5 UDP header, naming the resolver and port 53, in front of
                // the query.
                var wrapped = Wrap(resolver, DnsMessage.CreateQuery(identifier));

                await socket.SendAsync(wrapped, wrapped.Length, relay).ConfigureAwait(false);

                // A datagram from anywhere but the relay is not its reply, and
                // is ignored rather than believed.
                while (true)
                {
                    // ReceiveAsync takes no token, so this check and the registered Close together
                    // are what end the loop once the timer fires.
                    cancellationToken.ThrowIfCancellationRequested();
                    var outcome = await socket.ReceiveAsync().ConfigureAwait(false);
                    if (!IPAddress.IsLoopback(outcome.RemoteEndPoint.Address))
                    {
                        continue;
                    }
                    // NotAttempted from Unwrap means the datagram was not this query's reply, so
                    // the loop keeps waiting for another.
                    var inner = Unwrap(outcome.Buffer, resolver, identifier);
                    if (inner != ResolverProbeOutcome.NotAttempted)
                    {
                        return Udp(inner);
                    }
                }
            }
        }

        private static byte[] Wrap(NetworkAddress resolver, byte[] query)
        {
            var target = resolver.GetBytes();
            // Layout: two reserved zero bytes, a fragment number of zero, the address type, the
            // address bytes, the port big-endian, then the query; for an IPv4 resolver the header
            // comes to 4 + 4 + 2 = 10 bytes.
            var datagram = new byte[4 + target.Length + 2 + query.Length];
            datagram[0] = 0;
            datagram[1] = 0;
            datagram[2] = 0; // FRAG
            datagram[3] = AddressType(resolver);
            Buffer.BlockCopy(target, 0, datagram, 4, target.Length);
            var offset = 4 + target.Length;
            datagram[offset] = 0;
            // 53 big-endian is 0x00 0x35.
            datagram[offset + 1] = 53;
            Buffer.BlockCopy(query, 0, datagram, offset + 2, query.Length);
            return datagram;
        }

        /// <remarks>
        /// <see cref="ResolverProbeOutcome.NotAttempted"/> means only that the
        /// datagram was not this exchange's reply, so the caller keeps waiting
        /// rather than concluding.
        /// </remarks>
        private static ResolverProbeOutcome Unwrap(byte[] datagram, NetworkAddress resolver, ushort identifier)
        {
            // A datagram shorter than the fixed four-byte start, or longer than 1500 bytes, is
            // discarded unread.
            if (datagram == null || datagram.Length < 4 || datagram.Length > 1500)
            {
                return ResolverProbeOutcome.NotAttempted;
            }
            // A non-zero fragment number marks a fragment, and fragments are not reassembled here.
            if (datagram[2] != 0)
            {
                return ResolverProbeOutcome.NotAttempted;
            }
            var target = resolver.GetBytes();
            // The header must name the same address type and address bytes that the query was sent
            // to, and source port 53; any mismatch is treated as another exchange's datagram.
            if (datagram[3] != AddressType(resolver))
            {
                return ResolverProbeOutcome.NotAttempted;
            }
            // For an IPv6 resolver the offset is 4 + 16 + 2 = 22, and the DNS message starts
            // there.
            var offset = 4 + target.Length + 2;
            if (datagram.Length < offset)
            {
                return ResolverProbeOutcome.NotAttempted;
            }
            for (var index = 0; index < target.Length; index++)
            {
                if (datagram[4 + index] != target[index])
                {
                    return ResolverProbeOutcome.NotAttempted;
                }
            }
            if (((datagram[4 + target.Length] << 8) | datagram[5 + target.Length]) != 53)
            {
                return ResolverProbeOutcome.NotAttempted;
            }
            var answer = DnsMessage.Read(datagram, offset, datagram.Length - offset, identifier);

            // A reply for a different question, or one that cannot be matched to
            // this exchange, is not this resolver's answer.
            return answer == DnsAnswerKind.WrongResponse || answer == DnsAnswerKind.WrongIdentifier
                ? ResolverProbeOutcome.NotAttempted
                : Interpret(answer);
        }

        // ---------------------------------------------------------------------
        // SOCKS5, the operations a client needs and nothing else.
        // ---------------------------------------------------------------------
        private enum SocksCommand : int
        {
            /// <summary>
            /// These values are the SOCKS5 command codes written into the request's second byte.
            /// </summary>
            Connect = 0x01,
            UdpAssociate = 0x03,
        }

        /// <summary>
        /// Outcome of one SOCKS command: whether it succeeded, plus the bound address and port the
        /// relay reported; Address is null when the relay gave a name or the command failed.
        /// </summary>
        private sealed class SocksReply
        {
            public SocksReply(bool succeeded, NetworkAddress address, int port)
            {
                Succeeded = succeeded;
                Address = address;
                Port = port;
            }

            public bool Succeeded { get; private set; }
            public NetworkAddress Address { get; private set; }
            public int Port { get; private set; }

            public static SocksReply Failed()
            {
                return new SocksReply(false, null, 0);
            }
        }

        private static async Task<bool> GreetAsync(NetworkStream stream, CancellationToken cancellationToken)
        {
            // Version 5, one method offered, method 0 for no authentication; the relay must answer
            // with version 5 and method 0 for the greeting to count.
            var greeting = new byte[] { 0x05, 0x01, 0x00 };
            await stream.WriteAsync(greeting, 0, greeting.Length, cancellationToken).ConfigureAwait(false);
            var answer = await ReadExactlyAsync(stream, 2, cancellationToken).ConfigureAwait(false);
            return answer != null && answer[0] == 0x05 && answer[1] == 0x00;
        }

        private static async Task<SocksReply> CommandAsync(
            NetworkStream stream, SocksCommand command, NetworkAddress target, int port, CancellationToken cancellationToken)
        {
            var address = target.GetBytes();
            // The request is VER, CMD, RSV, ATYP, address, then port; for example, a CONNECT to an
            // IPv4 resolver is 4 + 4 + 2 = 10 bytes ending in 0x00 0x35.
            var request = new byte[4 + address.Length + 2];
            request[0] = 0x05;
            request[1] = (byte)command;
            request[2] = 0x00;
            request[3] = AddressType(target);
            Buffer.BlockCopy(address, 0, request, 4, address.Length);
            request[request.Length - 2] = (byte)(port >> 8);
            request[request.Length - 1] = (byte)port;
            await stream.WriteAsync(request, 0, request.Length, cancellationToken).ConfigureAwait(false);

            var header = await ReadExactlyAsync(stream, 4, cancellationToken).ConfigureAwait(false);
            // The second byte is the status, and anything but 0 is a failure; the rest of the
            // reply is then left unread.
            if (header == null || header[0] != 0x05 || header[1] != 0x00)
            {
                return SocksReply.Failed();
            }

            // A bound address given as an IP address is kept; one given as a
            // name is only read past. Either way the stream is left positioned
            // at the first byte of the relayed data.
            int addressLength;
            switch (header[3])
            {
                case 0x01:
                    addressLength = 4;
                    break;
                case 0x04:
                    addressLength = 16;
                    break;
                case 0x03:
                    var lengthByte = await ReadExactlyAsync(stream, 1, cancellationToken).ConfigureAwait(false);
                    if (lengthByte == null)
                    {
                        return SocksReply.Failed();
                    }
                    // The length byte counts only the name, and the extra 2 are the port.
                    var skipped = await ReadExactlyAsync(stream, lengthByte[0] + 2, cancellationToken).ConfigureAwait(false);
                    return skipped == null ? SocksReply.Failed() : new SocksReply(true, null, 0);
                default:
                    return SocksReply.Failed();
            }

            var bound = await ReadExactlyAsync(stream, addressLength + 2, cancellationToken).ConfigureAwait(false);
            if (bound == null)
            {
                return SocksReply.Failed();
            }
            var boundAddress = new byte[addressLength];
            Buffer.BlockCopy(bound, 0, boundAddress, 0, addressLength);
            // The port arrives big-endian after the address; for example, bytes 0x04 0x38 give
            // 1080.
            var boundPort = (bound[addressLength] << 8) | bound[addressLength + 1];
            return new SocksReply(true, NetworkAddress.FromBytes(boundAddress), boundPort);
        }

        private static byte AddressType(NetworkAddress address)
        {
            // Any family other than IPv6 is sent as IPv4 type 0x01, so the domain-name type 0x03
            // is never written.
            return address.Family == AddressFamily.Ipv6 ? (byte)0x04 : (byte)0x01;
        }

        private static ResolverProbeOutcome Interpret(DnsAnswerKind kind)
        {
            // Answer, Truncated and Negative map one to one; every other kind, WrongIdentifier and
            // WrongResponse included, becomes Malformed.
            switch (kind)
            {
                case DnsAnswerKind.Answer:
                    return ResolverProbeOutcome.Answered;
                case DnsAnswerKind.Truncated:
                    return ResolverProbeOutcome.AnsweredTruncated;
                case DnsAnswerKind.Negative:
                    return ResolverProbeOutcome.NegativeAnswer;
                default:
                    return ResolverProbeOutcome.Malformed;
            }
        }

        private static ResolverProbeResult Tcp(ResolverProbeOutcome outcome)
        {
            return new ResolverProbeResult(DnsTransport.Tcp, outcome);
        }

        private static ResolverProbeResult Udp(ResolverProbeOutcome outcome)
        {
            return new ResolverProbeResult(DnsTransport.Udp, outcome);
        }

        /// <summary>
        /// A single ReadAsync may return fewer bytes than asked, so this loops until count bytes
        /// are in; it returns null if the stream ends first, which each caller treats as failure.
        /// </summary>
        private static async Task<byte[]> ReadExactlyAsync(NetworkStream stream, int count, CancellationToken cancellationToken)
        {
            var buffer = new byte[count];
            var filled = 0;
            while (filled < count)
            {
                var n = await stream.ReadAsync(buffer, filled, count - filled, cancellationToken).ConfigureAwait(false);
                if (n <= 0)
                {
                    return null;
                }
                filled += n;
            }
            return buffer;
        }
    }
}
