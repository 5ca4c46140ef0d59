/*
 * Fetches the update manifest and downloads update packages over HTTPS with HttpWebRequest. Only a
 * 200 answer straight from the fixed update host is accepted. Both paths build a request with
 * Build, turn cancellation into a request abort, and pass the response through CheckResponse
 * before reading any body. Failures raised as WebException go through Translate, which reuses
 * CheckResponse on any error response. The manifest body is buffered in memory up to a cap and
 * returned as text. A package is copied to a ".part" file, held to the signed size while copying,
 * checked by PackageIntegrity, and only then moved to its final name.
 */
using System;
using System.Text;
using System.Globalization;
using System.Threading;
using Brinoto.Core.Updates;
using Brinoto.Core.Errors;

namespace Brinoto.Platform.Updates
{
    using System.Net;
    using System.Net.Cache;
    using System.IO;

    public sealed class HttpsUpdateOriginClient : IUpdateOriginClient
    {
        /// <summary>
        /// Size of the copy buffer and of the file stream buffer, so each read and each write moves
        /// at most 64 KiB.
        /// </summary>
        const int BufferBytes = 65536;
        readonly TimeSpan _timeout;
        readonly string _userAgent;

        /// <summary>
        /// Default settings: a 30 second timeout, which Build applies to both the response wait and
        /// each read.
        /// </summary>
        public HttpsUpdateOriginClient() : this(TimeSpan.FromSeconds(30), "Brinoto") { }

        public HttpsUpdateOriginClient(TimeSpan timeout, string userAgent)
        {
            // Zero and negative timeouts are refused here, so Build never puts a zero or negative
            // timeout on a request.
            if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("timeout");
            _timeout = timeout;
            // A null or empty user agent falls back to the default one rather than sending none.
            _userAgent = string.IsNullOrEmpty(userAgent) ? "Brinoto" : userAgent;
        }

        /// <summary>
        /// Forwards to the subscription fetcher's static method of the same name and uses no
        /// instance state.
        /// </summary>
        public static void EnableModernTls() { Brinoto.Platform.Subscriptions.HttpSubscriptionFetcher.EnableModernTls(); }

        public ManifestFetchResult FetchManifest(CancellationToken cancellationToken)
        {
            HttpWebRequest request;
            // WebRequest.Create throws NotSupportedException for a scheme it cannot handle, and
            // that is returned as a refusal instead of escaping the call.
            try { request = Build("https://downloads.example/manifest.json"); }
            catch (NotSupportedException exception) { return ManifestFetchResult.Failure(ErrorCode.UpdateSourceRefused, "The manifest address is not supported: " + exception.Message); }

            // Caching is turned off so each check asks the origin afresh instead of reusing a
            // stored manifest.
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

            try
            {
                // Aborting on cancel makes a blocked GetResponse or body read throw, and the catch
                // blocks below turn that into a cancellation result. The registration is disposed
                // together with the response.
                using (cancellationToken.Register(request.Abort))
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    var problem = CheckResponse(response);
                    if (problem != null) return ManifestFetchResult.Failure(problem);

                    return ReadManifestBody(response, cancellationToken);
                }
            }
            catch (WebException exception)
            {
                // An abort surfaces as a WebException, so the token is checked first. Without
                // this, a cancel would be reported as an unreachable origin.
                if (cancellationToken.IsCancellationRequested) return ManifestFetchResult.Failure(ErrorCode.OperationCancelled, "The update check was cancelled.");
                return ManifestFetchResult.Failure(Translate(exception));
            }
            catch (IOException exception) { return ManifestFetchResult.Failure(ErrorCode.UpdateOriginUnavailable, "The manifest could not be read: " + exception.Message); }
        }

        /// <summary>
        /// Argument errors throw. Every other failure comes back as a result, and the partial file
        /// is deleted before it is returned.
        /// </summary>
        public PackageDownloadResult DownloadPackage(UpdateOffer offer, string destination, Action<DownloadProgress> progress, CancellationToken cancellationToken)
        {
            if (offer == null) throw new ArgumentNullException("offer");
            if (string.IsNullOrEmpty(destination)) throw new ArgumentException("A destination is required.", "destination");

            // A refusal from the URL policy is returned before any directory or file is touched.
            var staticRefusal = UpdateUrlPolicy.Validate(offer.Url, offer.Manifest.Version);
            if (staticRefusal != null) return PackageDownloadResult.Failure(staticRefusal);

            // For example, a destination of "update.zip" is downloaded into "update.zip.part".
            var partial = destination + ".part";

            try
            {
                // GetDirectoryName returns null for a root path, and that falls back to the
                // current directory.
                Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? ".");
                // A partial file left by an earlier attempt is removed so the copy starts from
                // nothing.
                DeleteQuietly(partial);

                var failure = Fetch(offer, partial, progress, cancellationToken);
                if (failure != null) { DeleteQuietly(partial); return PackageDownloadResult.Failure(failure); }

                // The package is checked against the manifest before the file has a name anything else could use,
                // so a half-written download can never be mistaken for a staged package.
                var integrity = PackageIntegrity.Check(partial, offer.Size, offer.Sha256);
                if (integrity != null) { DeleteQuietly(partial); return PackageDownloadResult.Failure(integrity); }

                // File.Move throws if its target already exists, so any earlier package under this
                // name is removed first.
                DeleteQuietly(destination);
                File.Move(partial, destination);

                return PackageDownloadResult.Success(destination);
            }
            catch (IOException exception) { DeleteQuietly(partial); return PackageDownloadResult.Failure(ErrorCode.UpdatePackageRejected, "The package could not be written: " + exception.Message); }
            catch (UnauthorizedAccessException exception) { DeleteQuietly(partial); return PackageDownloadResult.Failure(ErrorCode.UpdatePackageRejected, "The package could not be written: " + exception.Message); }
        }

        /// <summary>
        /// Returns null when the body was fully copied to the partial file, otherwise the error to
        /// report. It leaves the partial file in place, and DownloadPackage deletes it on any
        /// non-null result.
        /// </summary>
        private BrinotoError Fetch(UpdateOffer offer, string partial, Action<DownloadProgress> progress, CancellationToken cancellationToken)
        {
            HttpWebRequest request;
            try { request = Build(offer.Url); }
            catch (NotSupportedException exception) { return new BrinotoError(ErrorCode.UpdateSourceRefused, "The package address is not supported: " + exception.Message); }

            try
            {
                using (cancellationToken.Register(request.Abort))
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    var problem = CheckResponse(response);
                    if (problem != null) return problem;

                    using (var body = response.GetResponseStream())
                    {
                        // A null body stream is reported as a rejected package instead of being
                        // handed to Copy.
                        if (body == null) return new BrinotoError(ErrorCode.UpdatePackageRejected, "The origin sent no package body.");
                        return Copy(body, partial, offer.Size, progress, cancellationToken);
                    }
                }
            }
            catch (WebException exception)
            {
                // As in FetchManifest, a cancelled token takes priority over the network status
                // that the abort produced.
                if (cancellationToken.IsCancellationRequested) return new BrinotoError(ErrorCode.OperationCancelled, "The download was cancelled.");
                return Translate(exception);
            }
            catch (IOException exception)
            {
                // An abort in the middle of the body can surface from the stream as an IOException
                // instead, so the token is checked here too.
                if (cancellationToken.IsCancellationRequested) return new BrinotoError(ErrorCode.OperationCancelled, "The download was cancelled.");
                return new BrinotoError(ErrorCode.UpdatePackageRejected, "The download stopped: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns null only when exactly the expected number of bytes arrived. Example with
        /// expected 100000: reads of 65536 and 34464 report progress 65536/100000 and then
        /// 100000/100000, and the copy succeeds. One more byte would make 100001 and fail before
        /// being written. A body that stops at 65536 fails with "ended after 65536 of 100000
        /// bytes".
        /// </summary>
        static BrinotoError Copy(Stream body, string partial, long expected, Action<DownloadProgress> progress, CancellationToken cancellationToken)
        {
            var buffer = new byte[BufferBytes];
            long received = 0;

            // FileMode.Create truncates any existing file, and FileShare.None keeps other handles
            // off it while it is being written.
            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, BufferBytes))
            {
                while (true)
                {
                    // The token is checked before each read, so a cancel between chunks stops the
                    // copy even while the body is still arriving.
                    if (cancellationToken.IsCancellationRequested) return new BrinotoError(ErrorCode.OperationCancelled, "The download was cancelled.");

                    var read = body.Read(buffer, 0, buffer.Length);
                    if (read <= 0) break;

                    received += read;

                    // Past the signed size is a different package, not a longer download. Reading on is how a
                    // slow trickle turns into a full disk.
                    if (received > expected)
                        return new BrinotoError(ErrorCode.UpdateSizeMismatch, "The origin sent more than the signed package size.");

                    output.Write(buffer, 0, read);

                    // Progress is reported after each chunk is written, as the running total
                    // against the signed size. A null callback is allowed.
                    if (progress != null) progress(new DownloadProgress(received, expected));
                }

                output.Flush();
            }

            if (received < expected)
                return new BrinotoError(ErrorCode.UpdatePackageRejected, "The download ended after " + received.ToString(CultureInfo.InvariantCulture) + " of " + expected.ToString(CultureInfo.InvariantCulture) + " bytes.");

            return null;
        }

        HttpWebRequest Build(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            // TotalMilliseconds is truncated to int. The default 30 seconds gives 30000 for both
            // the response timeout and the per-read timeout.
            request.Timeout = (int)_timeout.TotalMilliseconds;
            request.ReadWriteTimeout = (int)_timeout.TotalMilliseconds;
            request.UserAgent = _userAgent;
            // Each request uses its own connection instead of one kept open for reuse.
            request.KeepAlive = false;

            // A redirect is something the server answers with, so it is caught in CheckResponse rather than
            // trusted to appear here. Following one would look up a host the policy never saw.
            request.AllowAutoRedirect = false;
            // Decompression stays off so the bytes counted, written and hashed are exactly the
            // bytes the server sent.
            request.AutomaticDecompression = DecompressionMethods.None;
            return request;
        }

        // Status and host are checked before any byte is read. A redirected package is a different package,
        // however its contents hashed, so it is never copied to disk in the first place.
        static BrinotoError CheckResponse(HttpWebResponse response)
        {
            var status = (int)response.StatusCode;
            // With AllowAutoRedirect off, a 3xx comes back as the response itself and is refused
            // through the URL policy.
            if (status >= 300 && status <= 399) return UpdateUrlPolicy.RejectRedirect();
            // Any other status, such as 204 or 206, counts as the origin being unavailable. Error
            // statuses that HttpWebRequest raises as WebException reach this check through
            // Translate.
            if (status != 200) return new BrinotoError(ErrorCode.UpdateOriginUnavailable, "The update origin returned status " + status.ToString(CultureInfo.InvariantCulture) + ".");

            // The host the response reports must be the fixed update host, compared without regard
            // to case.
            if (!string.Equals(response.ResponseUri.Host, "downloads.example", StringComparison.OrdinalIgnoreCase))
                return new BrinotoError(ErrorCode.UpdateSourceRefused, "The response came from another host.");

            return null;
        }

        /// <summary>
        /// Eight full 8192-byte reads reach exactly 65536 bytes and are accepted. Any further byte
        /// makes the sum exceed the cap, and the manifest is refused before that byte is kept.
        /// </summary>
        static ManifestFetchResult ReadManifestBody(HttpWebResponse response, CancellationToken cancellationToken)
        {
            using (var body = response.GetResponseStream())
            {
                if (body == null) return ManifestFetchResult.Failure(ErrorCode.UpdateManifestRejected, "The origin sent no manifest body.");

                var buffer = new byte[8192];
                var collected = new MemoryStream();

                while (true)
                {
                    if (cancellationToken.IsCancellationRequested) return ManifestFetchResult.Failure(ErrorCode.OperationCancelled, "The update check was cancelled.");

                    var read = body.Read(buffer, 0, buffer.Length);
                    if (read <= 0) break;

                    if (collected.Length + read > 65536)
                        return ManifestFetchResult.Failure(ErrorCode.UpdateManifestRejected, "The manifest is larger than this client will read.");

                    collected.Write(buffer, 0, read);
                }

                // The collected bytes are decoded as UTF-8 and handed back as text for the caller
                // to parse.
                return ManifestFetchResult.Success(new UTF8Encoding(false).GetString(collected.ToArray()));
            }
        }

        // Most refusals are answered rather than raised, so they are read back out of the response before the
        // failure is classified. A TLS failure leaves no response at all and shows in the status instead.
        static BrinotoError Translate(WebException exception)
        {
            // The error response is disposed once inspected. If CheckResponse finds nothing wrong
            // with it, classification falls through to the exception status.
            if (exception.Response is HttpWebResponse response)
            {
                using (response)
                {
                    var refusal = CheckResponse(response);
                    if (refusal != null) return refusal;
                }
            }

            // These two statuses are the certificate and secure-channel failures. They are
            // reported with the status name appended.
            if (exception.Status == WebExceptionStatus.TrustFailure || exception.Status == WebExceptionStatus.SecureChannelFailure)
                return new BrinotoError(ErrorCode.UpdateOriginUnavailable, "The update origin did not present a trusted certificate: " + exception.Status.ToString());

            return new BrinotoError(ErrorCode.UpdateOriginUnavailable, "The update origin could not be reached: " + exception.Status.ToString());
        }

        /// <summary>
        /// Cleanup swallows I/O and access errors, so a failed delete never replaces the error the
        /// caller is already reporting.
        /// </summary>
        static void DeleteQuietly(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
