using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Brinoto.Core.Errors;
using Brinoto.Core.Subscriptions;

namespace Brinoto.Platform.Subscriptions
{
    /// <summary>
    /// Fetches a subscription over HTTPS with <see cref="HttpWebRequest"/>, needing
    /// no native code. The system proxy settings apply as for any default request.
    /// </summary>
    public sealed class HttpSubscriptionFetcher : ISubscriptionFetcher
    {
        /// <summary>Default timeout for the whole exchange: headers and body.</summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Refuses bodies larger than this: a subscription is a few kilobytes, and an
        /// unbounded read is how a hostile or broken service turns into a memory fault.
        /// </summary>
        public const int MaximumResponseBytes = 4 * 1024 * 1024;

        /// <summary>Redirects are followed manually, and only this far.</summary>
        public const int MaximumRedirects = 5;

        private readonly TimeSpan _timeout;
        private readonly string _userAgent;
        private readonly IWebProxy _proxy;

        /// <summary>
        /// Creates a fetcher.
        /// </summary>
        public HttpSubscriptionFetcher(TimeSpan? timeout = null, string userAgent = null)
        {
            _timeout = timeout ?? DefaultTimeout;
            _userAgent = userAgent ?? "Brinoto";
        }

        /// <summary>
        /// Creates a fetcher whose requests go through the given proxy rather than the system's.
        /// Every address is still vetted here before the request leaves.
        /// </summary>
        public HttpSubscriptionFetcher(IWebProxy proxy)
            : this()
        {
            _proxy = proxy;
        }

        /// <summary>
        /// Admits TLS 1.2 and TLS 1.3 process-wide.
        ///
        /// Where the runtime or the operating system rejects that combination, with
        /// <see cref="NotSupportedException"/> or <see cref="ArgumentException"/>, TLS 1.2 alone
        /// is tried instead; if that is rejected too, the setting is left as it was.
        ///
        /// Neither the constructor nor <see cref="Fetch"/> calls it: the host is to call this
        /// itself before any request is made.
        /// </summary>
        public static void EnableModernTls()
        {
            try
            {
                // ServicePointManager.SecurityProtocol is process-wide, so this also changes every
                // other HttpWebRequest in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12
                    | SecurityProtocolType.Tls13;
            }
            catch (NotSupportedException)
            {
                // Only NotSupportedException is caught in this fallback, so an ArgumentException
                // from the TLS 1.2-only setting would propagate.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
                catch (NotSupportedException) { }
            }
            catch (ArgumentException)
            {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
                catch (NotSupportedException) { }
            }
        }

        /// <summary>
        /// Downloads the subscription document.
        /// </summary>
        public SubscriptionFetchResult Fetch(string url)
        {
            Uri uri;
            BrinotoError error = SubscriptionUrlValidator.Validate(url, out uri);
            if (error != null)
            {
                return SubscriptionFetchResult.Failure(error);
            }

            // The loop runs MaximumRedirects plus one times: the first request and then up to five
            // followed redirects. A sixth redirect ends in TooManyRedirects.
            for (int attempt = 0; attempt <= MaximumRedirects; attempt++)
            {
                // Every hop is vetted, not just the first one, so a redirect cannot reach a
                // destination that the check on the typed address would have refused.
                BrinotoError destination = CheckDestination(uri);
                if (destination != null)
                {
                    return SubscriptionFetchResult.Failure(destination);
                }

                Uri redirect;
                // A non-null redirect means the returned result is only a placeholder and is
                // ignored.
                SubscriptionFetchResult result = FetchOnce(uri, out redirect);
                if (redirect == null)
                {
                    return result;
                }

                // Every redirect target goes through the same URL rules as the typed address
                // before CheckDestination runs on it on the next pass.
                error = SubscriptionUrlValidator.Validate(redirect.AbsoluteUri, out uri);
                if (error != null)
                {
                    return SubscriptionFetchResult.Failure(error);
                }
            }

            return SubscriptionFetchResult.Failure(
                ErrorCode.SubscriptionTooManyRedirects,
                "The subscription redirected more than " + MaximumRedirects + " times.");
        }

        private static BrinotoError CheckDestination(Uri uri)
        {
            IPAddress literal;
            // DnsSafeHost removes IPv6 brackets, so an IPv6 literal parses as an address here.
            string host = uri.DnsSafeHost;

            if (IPAddress.TryParse(host, out literal))
            {
                if (!SubscriptionDestinationPolicy.IsPubliclyRoutable(literal))
                {
                    return new BrinotoError(
                        ErrorCode.SubscriptionUnsafeDestination,
                        "The subscription address points at a private or local destination.");
                }
                return null;
            }

            IPAddress[] resolved;
            try
            {
                // The connection later resolves the host again on its own, so this check applies
                // to the answers seen here.
                resolved = Dns.GetHostAddresses(host);
            }
            catch (SocketException e)
            {
                return new BrinotoError(ErrorCode.SubscriptionNetworkUnavailable,
                    "The subscription host could not be resolved: " + e.Message);
            }
            catch (ArgumentException e)
            {
                // ArgumentException signals an unusable host name, so it is classified as an
                // unsafe destination rather than a network failure.
                return new BrinotoError(ErrorCode.SubscriptionUnsafeDestination,
                    "The subscription host could not be resolved: " + e.Message);
            }

            if (resolved.Length == 0)
            {
                return new BrinotoError(ErrorCode.SubscriptionNetworkUnavailable,
                    "The subscription host resolved to no addresses.");
            }

            // Every answer must be routable, not just the first, since answers may be
            // served in any order.
            for (int i = 0; i < resolved.Length; i++)
            {
                if (!SubscriptionDestinationPolicy.IsPubliclyRoutable(resolved[i]))
                {
                    return new BrinotoError(
                        ErrorCode.SubscriptionUnsafeDestination,
                        "The subscription host resolves to a private or local address.");
                }
            }

            return null;
        }

        private SubscriptionFetchResult FetchOnce(Uri uri, out Uri redirect)
        {
            redirect = null;

            HttpWebRequest request;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(uri);
            }
            catch (NotSupportedException e)
            {
                return SubscriptionFetchResult.Failure(
                    ErrorCode.SubscriptionUnsafeDestination,
                    "The subscription address is not supported: " + e.Message);
            }

            request.Method = "GET";
            // Timeout covers obtaining the response and ReadWriteTimeout covers each stream read,
            // so a slow body can take longer than the timeout in total.
            request.Timeout = (int)_timeout.TotalMilliseconds;
            request.ReadWriteTimeout = (int)_timeout.TotalMilliseconds;
            request.UserAgent = _userAgent;
            if (_proxy != null)
            {
                request.Proxy = _proxy;
            }
            // Automatic redirects would bypass the per-hop destination check in Fetch.
            request.AllowAutoRedirect = false;
            request.KeepAlive = false;
            // Decompression happens before ReadBody, so the size cap applies to decompressed bytes
            // and a small compressed body cannot expand past it.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (IsRedirect(response.StatusCode))
                    {
                        string location = response.Headers["Location"];
                        if (string.IsNullOrEmpty(location))
                        {
                            return SubscriptionFetchResult.Failure(
                                ErrorCode.SubscriptionHttpStatus,
                                "The server sent a redirect without a location.");
                        }

                        Uri next;
                        // A relative Location is resolved against the current URI.
                        if (!Uri.TryCreate(uri, location, out next))
                        {
                            return SubscriptionFetchResult.Failure(
                                ErrorCode.SubscriptionHttpStatus,
                                "The server sent a malformed redirect location.");
                        }

                        redirect = next;
                        return SubscriptionFetchResult.Failure(
                            ErrorCode.SubscriptionHttpStatus, "Redirect pending.");
                    }

                    // Any other status, including other 2xx codes, is treated as a failure.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        return SubscriptionFetchResult.Failure(
                            BrinotoError.WithArgument(
                                ErrorCode.SubscriptionHttpStatus,
                                "The subscription server returned status " + (int)response.StatusCode + ".",
                                "status",
                                ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture)));
                    }

                    return ReadBody(response);
                }
            }
            catch (WebException e)
            {
                return TranslateWebException(e);
            }
            catch (IOException e)
            {
                return SubscriptionFetchResult.Failure(
                    ErrorCatalog.Classify(e.Message),
                    "The subscription response could not be read: " + e.Message);
            }
        }

        private static SubscriptionFetchResult ReadBody(HttpWebResponse response)
        {
            using (Stream stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    return SubscriptionFetchResult.Failure(
                        ErrorCode.SubscriptionInvalidResponse, "The subscription response had no body.");
                }

                // Exceeding the cap aborts the read rather than truncating it.
                byte[] buffer = new byte[8192];
                using (MemoryStream body = new MemoryStream())
                {
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The check runs before the write, so the body never goes past the cap. A
                        // body of exactly 4 * 1024 * 1024 bytes is accepted, and one more byte is
                        // refused.
                        if (body.Length + read > MaximumResponseBytes)
                        {
                            return SubscriptionFetchResult.Failure(
                                ErrorCode.SubscriptionTooLarge,
                                string.Format(CultureInfo.InvariantCulture,
                                    "The subscription response exceeded {0} bytes.", MaximumResponseBytes));
                        }
                        body.Write(buffer, 0, read);
                    }

                    string userInfo = response.Headers["subscription-userinfo"];
                    // Any header longer than 512 characters is dropped entirely rather than
                    // truncated, so the fetch still succeeds, just without usage data.
                    if (userInfo != null && userInfo.Length > 512)
                    {
                        // The header is capped for the same reason the body is: a provider
                        // must not be able to hand us an arbitrarily large string to parse.
                        userInfo = null;
                    }

                    return SubscriptionFetchResult.Success(
                        new UTF8Encoding(false).GetString(body.ToArray()),
                        userInfo);
                }
            }
        }

        private static SubscriptionFetchResult TranslateWebException(WebException exception)
        {
            // TLS failures surface as WebExceptionStatus.TrustFailure with the
            // AuthenticationException on the inner exception.
            if (exception.Status == WebExceptionStatus.TrustFailure
                || exception.InnerException is System.Security.Authentication.AuthenticationException)
            {
                return SubscriptionFetchResult.Failure(
                    ErrorCode.SubscriptionTlsValidation,
                    "The subscription server's certificate could not be validated: " + exception.Message);
            }

            switch (exception.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                    return SubscriptionFetchResult.Failure(
                        ErrorCode.SubscriptionDnsFailure, "The subscription host could not be resolved.");
                case WebExceptionStatus.Timeout:
                    return SubscriptionFetchResult.Failure(
                        ErrorCode.SubscriptionNetworkUnavailable, "The subscription request timed out.");
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ConnectionClosed:
                    return SubscriptionFetchResult.Failure(
                        ErrorCode.SubscriptionNetworkUnavailable,
                        "The subscription server could not be reached: " + exception.Message);
                // HttpWebRequest throws for 4xx and 5xx statuses, so those arrive here rather than
                // at the OK check. A missing response reports status 0.
                case WebExceptionStatus.ProtocolError:
                    HttpWebResponse response = exception.Response as HttpWebResponse;
                    int status = response == null ? 0 : (int)response.StatusCode;
                    return SubscriptionFetchResult.Failure(
                        BrinotoError.WithArgument(
                            ErrorCode.SubscriptionHttpStatus,
                            "The subscription server returned status " + status + ".",
                            "status",
                            status.ToString(CultureInfo.InvariantCulture)));
                default:
                    return SubscriptionFetchResult.Failure(
                        ErrorCatalog.Classify(exception.Message),
                        "The subscription request failed: " + exception.Message);
            }
        }

        private static bool IsRedirect(HttpStatusCode status)
        {
            int code = (int)status;
            // Only 301, 302, 303, 307 and 308 are followed. 300 and 304 fall through to the non-OK
            // failure.
            return code == 301 || code == 302 || code == 303 || code == 307 || code == 308;
        }
    }
}
