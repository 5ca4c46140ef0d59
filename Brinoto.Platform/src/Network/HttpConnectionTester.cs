using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Brinoto.Core.Errors;
using Brinoto.Core.Subscriptions;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// One end-to-end attempt.
    /// </summary>
    public sealed class ConnectionTestOutcome
    {
        /// <summary>
        /// Whether the server answered, whatever the status code.
        /// </summary>
        public bool Succeeded { get; set; }

        /// <summary>
        /// The time from sending the request to receiving the answer, when one came back.
        /// </summary>
        public TimeSpan? Elapsed { get; set; }

        /// <summary>
        /// The HTTP status the server answered with, when it answered at all.
        /// </summary>
        public int? StatusCode { get; set; }

        /// <summary>
        /// The failure when the attempt did not succeed; success when it did.
        /// </summary>
        public ErrorCode Failure { get; set; }
    }

    /// <summary>
    /// Runs the connection test: one plain HTTP GET of the given address.
    /// </summary>
    public sealed class HttpConnectionTester : IConnectionTester
    {
        private const int TraceLimitBytes = 4096;

        /// <inheritdoc />
        public ConnectionTestOutcome Test(Uri address, TimeSpan timeout)
        {
            ConnectionTestOutcome outcome = new ConnectionTestOutcome { Failure = ErrorCode.Success };

            // The destination is checked before any request is made, so a disallowed host is never
            // contacted.
            ErrorCode reject = CheckDestination(address);
            if (reject != ErrorCode.Success)
            {
                outcome.Failure = reject;
                return outcome;
            }

            WebRequest request;
            try
            {
                request = WebRequest.Create(address);
            }
            catch (NotSupportedException)
            {
                // A scheme WebRequest does not support is reported as a disallowed destination.
                outcome.Failure = ErrorCode.ConnectionTestRefused;
                return outcome;
            }

            // Only an http or https address yields an HttpWebRequest; another supported scheme is
            // reported as a disallowed destination.
            HttpWebRequest http = request as HttpWebRequest;
            if (http == null)
            {
                outcome.Failure = ErrorCode.ConnectionTestRefused;
                return outcome;
            }
            http.Method = "GET";
            // A negative or over-large timeout makes this cast or the setter fail; the timeout is
            // expected to be positive and within Int32 milliseconds.
            http.Timeout = (int)timeout.TotalMilliseconds;
            http.ReadWriteTimeout = (int)timeout.TotalMilliseconds;
            // Redirects are not followed, since a redirect could lead to a destination the policy
            // never checked.
            http.AllowAutoRedirect = false;
            http.KeepAlive = false;
            http.UserAgent = "Brinoto-ConnectionTest";

            // Each test uses its own connection group, so that no pooled connection is reused.
            http.ConnectionGroupName = Guid.NewGuid().ToString("N");

            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
                {
                    // Elapsed is taken once the response headers are in, before any body is read.
                    outcome.Elapsed = clock.Elapsed;
                    outcome.StatusCode = (int)response.StatusCode;
                    outcome.Succeeded = true;
                }
            }
            catch (WebException exception)
            {
                HttpWebResponse response = exception.Response as HttpWebResponse;
                if (response != null)
                {
                    using (response)
                    {
                        // An answer with a status that is not `200 OK` still proves the server is there;
                        // the status is reported rather than treated as a failure.
                        outcome.Elapsed = clock.Elapsed;
                        outcome.StatusCode = (int)response.StatusCode;
                        outcome.Succeeded = true;
                    }
                }
                else
                {
                    outcome.Failure = Translate(exception);
                }
            }
            catch (IOException)
            {
                // An IOException while receiving counts as a dropped connection.
                outcome.Failure = ErrorCode.ConnectionDropped;
            }

            return outcome;
        }

        /// <inheritdoc />
        public string ReadSmallText(Uri address, TimeSpan timeout)
        {
            try
            {
                // As in Test, the destination is checked before the request.
                if (CheckDestination(address) != ErrorCode.Success)
                {
                    return null;
                }

                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(address);
                http.Method = "GET";
                http.Timeout = (int)timeout.TotalMilliseconds;
                http.ReadWriteTimeout = (int)timeout.TotalMilliseconds;
                http.AllowAutoRedirect = false;
                http.KeepAlive = false;
                http.UserAgent = "Brinoto-ConnectionTest";
                http.ConnectionGroupName = Guid.NewGuid().ToString("N");

                using (HttpWebResponse response = (HttpWebResponse)http.GetResponse())
                {
                    using (Stream body = response.GetResponseStream())
                    {
                        // Any status other than 200 OK, or a missing body, yields null.
                        if (body == null || response.StatusCode != HttpStatusCode.OK)
                        {
                            return null;
                        }

                        // At most TraceLimitBytes (4096) bytes are read; the rest of the body is
                        // ignored.
                        byte[] buffer = new byte[TraceLimitBytes];
                        int total = 0;
                        int read;
                        while (total < buffer.Length && (read = body.Read(buffer, total, buffer.Length - total)) > 0)
                        {
                            total += read;
                        }

                        // Bytes are decoded as ASCII, so any non-ASCII byte becomes '?'.
                        return Encoding.ASCII.GetString(buffer, 0, total);
                    }
                }
            }
            catch (WebException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (NotSupportedException)
            {
                return null;
            }
        }

        // Destination policy: the address may come from configuration, so a loopback interface, a link-local
        // address or a metadata endpoint must not be reachable through the test.

        private static ErrorCode CheckDestination(Uri address)
        {
            IPAddress literal;
            // DnsSafeHost strips IPv6 brackets so that a literal address parses here.
            if (IPAddress.TryParse(address.DnsSafeHost, out literal))
            {
                if (!SubscriptionDestinationPolicy.IsPubliclyRoutable(literal))
                {
                    return ErrorCode.ConnectionTestRefused;
                }

                return ErrorCode.Success;
            }

            IPAddress[] addresses;
            try
            {
                // The name is resolved here as well as inside the request, so the addresses
                // checked may differ from those the request connects to.
                addresses = Dns.GetHostAddresses(address.DnsSafeHost);
            }
            catch (SocketException)
            {
                return ErrorCode.NameResolutionFailed;
            }
            catch (ArgumentException)
            {
                return ErrorCode.ConnectionTestRefused;
            }

            // An empty answer is treated like a failed lookup.
            if (addresses.Length == 0)
            {
                return ErrorCode.NameResolutionFailed;
            }

            // Every answer has to clear the policy, not merely one: a name that resolves to both a
            // routable address and a loopback one is the loopback route in another form.
            foreach (IPAddress candidate in addresses)
            {
                if (!SubscriptionDestinationPolicy.IsPubliclyRoutable(candidate))
                {
                    return ErrorCode.ConnectionTestRefused;
                }
            }

            return ErrorCode.Success;
        }

        private static ErrorCode Translate(WebException exception)
        {
            // A certificate failure is reported as such.
            if (exception.Status == WebExceptionStatus.TrustFailure || exception.InnerException is System.Security.Authentication.AuthenticationException)
            {
                return ErrorCode.CertificateCheckFailed;
            }

            // The statuses not listed here, such as protocol or proxy failures without a response,
            // fall through to the default.
            switch (exception.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                    return ErrorCode.NameResolutionFailed;
                case WebExceptionStatus.ConnectFailure:
                    return ErrorCode.FirstHopNotReachable;
                case WebExceptionStatus.Timeout:
                    return ErrorCode.ConnectionTestTimedOut;
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed:
                    return ErrorCode.ConnectionDropped;
                default:
                    // Every remaining failure is reported as a generic test failure.
                    return ErrorCode.ConnectionTestFailed;
            }
        }
    }
}
