using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// The outcome of a single latency attempt.
    /// </summary>
    public sealed class LatencySample
    {
        public LatencySample(TimeSpan roundTrip, bool succeeded)
        {
            RoundTrip = roundTrip;
            Succeeded = succeeded;
        }

        public TimeSpan RoundTrip { get; private set; }
        public bool Succeeded { get; private set; }
    }

    /// <summary>
    /// Times a TCP connection: a connect round trip to the given host and
    /// port. It is not ICMP and not the tunnelled usage protocol.
    /// </summary>
    public sealed class TcpLatencyProbe : ILatencyProbe
    {
        public async Task<LatencySample> MeasureAsync(
            string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(host) || port < 1 || port > 65535)
            {
                return new LatencySample(TimeSpan.Zero, false);
            }
            var stopwatch = Stopwatch.StartNew();
            using (var client = new TcpClient())
            {
                try
                {
                    var connecting = client.ConnectAsync(host, port);
                    var finished = await Task.WhenAny(connecting, Task.Delay(timeout, cancellationToken))
                        .ConfigureAwait(false);
                    // Covers the timeout, and a connect that ended without an exception but also
                    // without a connection.
                    if (!ReferenceEquals(finished, connecting) || !client.Connected)
                    {
                        // The sample is failed, but its elapsed time is still recorded.
                        return new LatencySample(stopwatch.Elapsed, false);
                    }
                    // Awaited again so that a faulted connect raises its real exception and is
                    // observed.
                    await connecting.ConfigureAwait(false);
                    return new LatencySample(stopwatch.Elapsed, true);
                }
                catch (SocketException)
                {
                    // Refused or unreachable — which for a live profile is the
                    // interesting case, not an exceptional one.
                    return new LatencySample(stopwatch.Elapsed, false);
                }
                catch (OperationCanceledException)
                {
                    // Raised when the caller's token is already cancelled as Task.Delay is
                    // created.
                    return new LatencySample(stopwatch.Elapsed, false);
                }
                catch (ObjectDisposedException)
                {
                    return new LatencySample(stopwatch.Elapsed, false);
                }
            }
        }
    }
}
