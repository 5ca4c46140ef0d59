using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Core.Network;
using AddressFamily = System.Net.Sockets.AddressFamily;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// The live network probe family. TCP reachability, an HTTPS fetch that
    /// proves both name resolution and a TLS handshake, and bounded forward
    /// DNS.
    ///
    /// Each probe is bounded by both its own deadline and a shared budget.
    /// </summary>
    public sealed class ConnectivityProbe : IConnectivityProbe
    {
        /// <summary>
        /// Runs once, before the type is first used, so every probe request sees TLS 1.2 enabled.
        /// The |= adds the flag and keeps whatever protocols the host already allows.
        /// </summary>
        static ConnectivityProbe()
        {
            // Modern targets speak TLS 1.2; the framework default must not be
            // able to silently exclude it on an older host.
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
                // A platform without the flag negotiates what it supports.
            }
        }

        /// <summary>
        /// Runs three phases in order: TCP reach, HTTPS fetch, then name resolution. Each phase
        /// records every attempt, failed ones too, and the verdict is returned even when the budget
        /// runs out partway.
        /// </summary>
        public async Task<ConnectivityVerdict> RunAsync(ConnectivityPolicy policy, CancellationToken cancellationToken)
        {
            if (policy == null) throw new ArgumentNullException("policy");

            var verdict = new ConnectivityVerdict();

            // One budget for the whole pass: a hung probe must not be able to
            // wedge orchestration (and the session it owns). The per-probe
            // deadline bounds each step; this bounds the sum.
            using (var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // Once this fires, any remaining probe fails almost at once. The verdict is still
                // returned rather than thrown. TCP probes record "timed out" and fetches record a
                // web error.
                budget.CancelAfter(policy.TotalTimeout);

                foreach (var endpoint in policy.Endpoints)
                {
                    // Endpoints are tried in order until the verdict holds a successful TCP
                    // signal. An empty endpoint list leaves this phase with no signals at all.
                    verdict.Add(await TimedAsync(ConnectAsync(endpoint, policy.ProbeTimeout, budget.Token)).ConfigureAwait(false));
                    if (verdict.OutcomeFor(ConnectivitySignalKind.Tcp) == SignalOutcome.Succeeded) break;
                }

                string provenByName = null;
                // This phase runs whatever the TCP phase found. Endpoints without HTTPS are
                // skipped, and the loop stops at the first successful fetch.
                foreach (var endpoint in policy.Endpoints)
                {
                    if (!endpoint.SupportsHttps) continue;

                    var fetched = await TimedAsync(FetchAsync(endpoint, policy.ProbeTimeout, budget.Token)).ConfigureAwait(false);
                    verdict.Add(fetched);

                    // A completed HTTPS handshake against a name is the only
                    // evidence that the name resolved. Keep it under the name it
                    // proved.
                    if (provenByName == null && ProvesNameResolution(endpoint, fetched.Outcome))
                    {
                        provenByName = endpoint.Host;
                    }

                    if (verdict.OutcomeFor(ConnectivitySignalKind.HttpsFetch) == SignalOutcome.Succeeded) break;
                }

                // A name already proved by the fetch phase is recorded as a resolution success
                // without any separate lookup.
                if (provenByName != null)
                {
                    verdict.Add(new ConnectivitySignal(
                        ConnectivitySignalKind.Resolution,
                        SignalOutcome.Succeeded,
                        provenByName,
                        "Resolved as part of a validated HTTPS fetch to this name."));
                }
                else
                {
                    // No HTTPS fetch proved a name, so resolution is asked for
                    // directly.
                    var resolutionTimeout = policy.ResolutionTimeout > TimeSpan.Zero
                        ? policy.ResolutionTimeout
                        : policy.ProbeTimeout;

                    foreach (var name in policy.ResolutionNames)
                    {
                        var resolved = await TimedAsync(ResolveAsync(name, resolutionTimeout, budget.Token)).ConfigureAwait(false);
                        verdict.Add(resolved);

                        // One name that resolves is enough; a name that does not
                        // is recorded and the next one is asked.
                        if (resolved.Outcome == SignalOutcome.Succeeded) break;
                    }
                }
            }

            return verdict;
        }

        /// <summary>
        /// True when a completed HTTPS exchange evidences that the <i>name</i>
        /// resolved: the endpoint was addressed by a name rather than a literal
        /// IP, and the exchange succeeded.
        /// </summary>
        public static bool ProvesNameResolution(ProbeEndpoint endpoint, SignalOutcome outcome)
        {
            if (endpoint == null) return false;
            if (outcome != SignalOutcome.Succeeded) return false;

            IPAddress literal;
            return !string.IsNullOrEmpty(endpoint.Host) && !IPAddress.TryParse(endpoint.Host, out literal);
        }

        /// <summary>
        /// The probe is already running when it arrives here. Elapsed covers only the wait from
        /// this point to completion.
        /// </summary>
        private static async Task<ConnectivitySignal> TimedAsync(Task<ConnectivitySignal> probe)
        {
            var clock = Stopwatch.StartNew();
            var signal = await probe.ConfigureAwait(false);
            clock.Stop();
            signal.Elapsed = clock.Elapsed;
            return signal;
        }

        /// <summary>
        /// <para>
        /// True when something is listening on <paramref name="port"/> of this
        /// machine's loopback.
        /// </para>
        /// <para>
        /// The connection names 127.0.0.1 rather than the machine name.
        /// </para>
        /// </summary>
        public async Task<bool> IsLocalPortOpenAsync(int port, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // An out-of-range port is answered false rather than thrown, so a caller can pass an
            // unchecked value.
            if (port < 1 || port > 65535) return false;

            // IPv4 only: a listener bound solely to the IPv6 loopback reads as closed.
            using (var client = new TcpClient(AddressFamily.InterNetwork))
            {
                try
                {
                    var connect = client.ConnectAsync(IPAddress.Loopback, port);
                    var winner = await Task.WhenAny(connect, Task.Delay(timeout, cancellationToken)).ConfigureAwait(false);

                    // A caller cancellation completes the delay and lands here as false; the delay
                    // does not throw. On return the client is disposed, which abandons the pending
                    // connect.
                    if (winner != connect) return false;

                    // The connection's own exception is observed rather than
                    // abandoned: WhenAny reports a connection that has failed as
                    // completed. Taking the exception marks it observed.
                    await connect.ConfigureAwait(false);
                    return client.Connected;
                }
                catch (SocketException)
                {
                    // A refused connection is the ordinary case: nothing listens.
                    return false;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }
        }

        private static async Task<ConnectivitySignal> ResolveAsync(string name, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var resolver = new BootstrapResolver();
            var result = await resolver.ResolveAsync(name, timeout, cancellationToken).ConfigureAwait(false);

            return result.Succeeded
                ? new ConnectivitySignal(
                    ConnectivitySignalKind.Resolution,
                    SignalOutcome.Succeeded,
                    name,
                    string.Format(CultureInfo.InvariantCulture, "{0} address(es)", result.Addresses.Count))
                : new ConnectivitySignal(
                    ConnectivitySignalKind.Resolution,
                    SignalOutcome.Failed,
                    name,
                    "no address returned");
        }

        private static async Task<ConnectivitySignal> ConnectAsync(ProbeEndpoint endpoint, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var target = Describe(endpoint);

            using (var client = new TcpClient())
            {
                try
                {
                    // Connecting by name resolves the name too. This phase still does not count
                    // that as resolution evidence.
                    var connect = client.ConnectAsync(endpoint.Host, endpoint.Port);
                    var winner = await Task.WhenAny(connect, Task.Delay(timeout, cancellationToken)).ConfigureAwait(false);

                    if (winner != connect)
                    {
                        // The TcpClient disposal aborts the pending connect and
                        // releases its handle.
                        return new ConnectivitySignal(ConnectivitySignalKind.Tcp, SignalOutcome.Failed, target, "timed out");
                    }

                    // Observe the connect task so that its failure surfaces here.
                    await connect.ConfigureAwait(false);

                    // A completed connect that left the client unconnected is still recorded as a
                    // failure.
                    return new ConnectivitySignal(
                        ConnectivitySignalKind.Tcp,
                        client.Connected ? SignalOutcome.Succeeded : SignalOutcome.Failed,
                        target,
                        client.Connected ? "connected" : "not connected");
                }
                catch (SocketException ex)
                {
                    // The numeric SocketError value is kept so distinct causes stay
                    // distinguishable in the record.
                    return new ConnectivitySignal(
                        ConnectivitySignalKind.Tcp,
                        SignalOutcome.Failed,
                        target,
                        "socket error " + ((int)ex.SocketErrorCode).ToString(CultureInfo.InvariantCulture));
                }
                catch (OperationCanceledException)
                {
                    return new ConnectivitySignal(ConnectivitySignalKind.Tcp, SignalOutcome.Failed, target, "cancelled");
                }
                catch (ObjectDisposedException)
                {
                    return new ConnectivitySignal(ConnectivitySignalKind.Tcp, SignalOutcome.Failed, target, "disposed");
                }
            }
        }

        private static async Task<ConnectivitySignal> FetchAsync(ProbeEndpoint endpoint, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var target = Describe(endpoint) + endpoint.HttpsPath;
            // The endpoint's own port is used even with the https scheme, so a non-443 endpoint is
            // fetched where it listens.
            var uri = new UriBuilder("https", endpoint.Host, endpoint.Port, endpoint.HttpsPath).Uri;

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = WebRequestMethods.Http.Get;

                // Certificate validation is deliberately left on: this probe
                // must prove a trustworthy TLS handshake.
                request.Timeout = (int)timeout.TotalMilliseconds;
                request.ReadWriteTimeout = (int)timeout.TotalMilliseconds;
                // A 3xx is returned as the response and judged as it stands. It is not followed to
                // a page that might pass.
                request.AllowAutoRedirect = false;
                // A fresh connection per fetch keeps a pooled connection from standing in for a
                // new TLS handshake.
                request.KeepAlive = false;
                request.UserAgent = "Brinoto";
                // A cached copy must never answer for the network.
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

                // A configured proxy could answer for a remote host; probing
                // must test this host's own network.
                request.Proxy = null;

                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    deadline.CancelAfter(timeout);

                    // Timeout does not govern GetResponseAsync, so the deadline aborts the request
                    // instead. An abort surfaces as a WebException with status RequestCanceled and
                    // is recorded as "web error RequestCanceled", not "cancelled".
                    using (deadline.Token.Register(request.Abort))
                    using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                    {
                        // The body is read while the deadline registration is still live. A
                        // stalled read is therefore bounded as well.
                        return Judge(endpoint, response, target);
                    }
                }
            }
            catch (WebException ex)
            {
                // An error status still arrives as an exception, carrying the
                // response it came with.
                var response = ex.Response as HttpWebResponse;
                // Protocol errors (4xx, 5xx) carry a response. Transport failures and aborts do
                // not, and fall to the status text below.
                if (response != null)
                {
                    using (response)
                    {
                        return new ConnectivitySignal(
                            ConnectivitySignalKind.HttpsFetch,
                            SignalOutcome.Failed,
                            target,
                            "http " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture));
                    }
                }

                return new ConnectivitySignal(
                    ConnectivitySignalKind.HttpsFetch,
                    SignalOutcome.Failed,
                    target,
                    "web error " + ex.Status.ToString());
            }
            catch (IOException ex)
            {
                return new ConnectivitySignal(ConnectivitySignalKind.HttpsFetch, SignalOutcome.Failed, target, "io error " + ex.GetType().Name);
            }
            catch (OperationCanceledException)
            {
                return new ConnectivitySignal(ConnectivitySignalKind.HttpsFetch, SignalOutcome.Failed, target, "cancelled");
            }
        }

        private static ConnectivitySignal Judge(ProbeEndpoint endpoint, HttpWebResponse response, string target)
        {
            var status = (int)response.StatusCode;

            if (endpoint.ExpectedBody == null)
            {
                // A 204-style endpoint promises an empty body; anything else
                // coming back is a captive portal answering for the host.
                bool empty = status == 204 || response.ContentLength == 0;
                // ContentLength is -1 when no length was declared. So 204 always passes, 200 with
                // Content-Length 0 passes, and 200 with an undeclared length fails.
                return new ConnectivitySignal(
                    ConnectivitySignalKind.HttpsFetch,
                    status == 204 || (status == 200 && empty) ? SignalOutcome.Succeeded : SignalOutcome.Failed,
                    target,
                    "http " + status.ToString(CultureInfo.InvariantCulture));
            }

            // A captive portal answers 200 with its own login page, so the body
            // is part of the expectation.
            using (var stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    return new ConnectivitySignal(ConnectivitySignalKind.HttpsFetch, SignalOutcome.Failed, target, "no body");
                }

                using (var reader = new StreamReader(stream))
                {
                    // Only one Read call is made. The marker must appear within the at most 512
                    // characters that call returns, even if the body holds more.
                    var buffer = new char[512];
                    int read = reader.Read(buffer, 0, buffer.Length);
                    var sample = new string(buffer, 0, Math.Max(0, read));

                    // Ordinal matching is case-sensitive and culture-free, so the marker must
                    // match byte-for-byte in case.
                    bool marked = sample.IndexOf(endpoint.ExpectedBody, StringComparison.Ordinal) >= 0;
                    return new ConnectivitySignal(
                        ConnectivitySignalKind.HttpsFetch,
                        marked ? SignalOutcome.Succeeded : SignalOutcome.Failed,
                        target,
                        marked ? "expected content" : "unexpected content");
                }
            }
        }

        private static string Describe(ProbeEndpoint endpoint)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", endpoint.Host, endpoint.Port);
        }
    }
}
