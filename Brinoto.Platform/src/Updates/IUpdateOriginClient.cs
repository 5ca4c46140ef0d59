/*
 * Contract for an update source that fetches a manifest and downloads an offered package to a
 * destination, with both calls taking a cancellation token.
 */
using System;
using System.Threading;
using Brinoto.Core.Updates;

namespace Brinoto.Platform.Updates
{
    public interface IUpdateOriginClient
    {
        ManifestFetchResult FetchManifest(CancellationToken cancellationToken);

        /// <summary>
        /// Progress is reported through the callback while the package downloads.
        /// </summary>
        PackageDownloadResult DownloadPackage(
            UpdateOffer offer,
            string destination,
            Action<DownloadProgress> progress,
            CancellationToken cancellationToken);
    }
}
