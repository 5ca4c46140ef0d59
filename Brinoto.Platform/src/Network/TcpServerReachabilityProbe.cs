using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Core.Connection;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Reaches a server with an ordinary connect, which is the one connection
    /// anything that intends to pass traffic has to be able to make.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Connecting, rather than knocking on a UDP port, is what separates a
    /// server that would actually relay something from one that "answered" on
    /// its network but would drop the traffic. It also works for servers that
    /// have no UDP service at all.
    /// </para>
    /// <para>
    /// It says nothing about the tunnelled usage protocol, which a TCP
    /// connection has no way to reach, and nothing about the server listening
    /// on every address.
    /// </para>
    /// </remarks>
    public sealed class TcpServerReachabilityProbe : IServerReachabilityProbe
    {
        public async Task<ServerProbeOutcome> ProbeAsync(
            IPAddress address, int port, TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (address == null || port < 1 || port > 65535)
            {
                // Bad input is reported as inconclusive, not as a finding about the server.
                return ServerProbeOutcome.InconclusiveTimedOut;
            }

            using (var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
            {
                Task connect;
                try
                {
                    connect = Task.Factory.FromAsync(
                        socket.BeginConnect, socket.EndConnect, new IPEndPoint(address, port), null);
                }
                catch (SocketException ex)
                {
                    // BeginConnect can fail synchronously, before any task exists.
                    return Classify(ex.SocketErrorCode);
                }

                Task finished;
                try
                {
                    finished = await Task.WhenAny(connect, Task.Delay(timeout, cancellationToken)).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Only the caller's token ends up here; it is inconclusive because nothing was
                    // learned about the server.
                    return ServerProbeOutcome.InconclusiveTimedOut;
                }

                if (!ReferenceEquals(finished, connect))
                {
                    // A connect that completes after the caller has moved on is
                    // no longer anyone's answer. Reading the task here keeps a
                    // late failure from going unobserved.
                    connect.ContinueWith(
                        t => GC.KeepAlive(t.Exception),
                        TaskContinuationOptions.OnlyOnFaulted);
                    // Running out of time counts as unreachable. Disposing the socket when the
                    // using block ends aborts the pending connect.
                    return ServerProbeOutcome.FailedUnreachable;
                }

                try
                {
                    await connect.ConfigureAwait(false);
                    return ServerProbeOutcome.Reachable;
                }
                catch (SocketException ex)
                {
                    return Classify(ex.SocketErrorCode);
                }
                catch (ObjectDisposedException)
                {
                    // The socket was disposed under a connect still in flight, which is read the
                    // same way as a timeout.
                    return ServerProbeOutcome.FailedUnreachable;
                }
            }
        }

        internal static ServerProbeOutcome Classify(SocketError error)
        {
            switch (error)
            {
                case SocketError.ConnectionRefused:
                    return ServerProbeOutcome.FailedConnectionRefused;
                default:
                    // Unreachable, host unreachable, network down and address
                    // family not supported are all the same finding: there is no
                    // route to the server, which is not the same as refusing.
                    return ServerProbeOutcome.FailedUnreachable;
            }
        }
    }
}
