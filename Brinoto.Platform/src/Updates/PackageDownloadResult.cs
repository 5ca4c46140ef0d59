using Brinoto.Core.Errors;

namespace Brinoto.Platform.Updates
{
    /// <summary>
    /// Outcome of downloading the release package.
    ///
    /// The file is handed back by path rather than streamed: the caller needs to hash it on disk
    /// and to discard it when that fails.
    /// </summary>
    public sealed class PackageDownloadResult
    {
        /// <summary>
        /// Exactly one of path and error is set; Succeeded looks only at the error.
        /// </summary>
        private PackageDownloadResult(string path, BrinotoError error)
        {
            Path = path;
            Error = error;
        }

        /// <summary>Full path of the downloaded file, when the download succeeded.</summary>
        public string Path { get; private set; }

        /// <summary>Why the download failed, when it did.</summary>
        public BrinotoError Error { get; private set; }

        /// <summary>Whether the file was downloaded.</summary>
        public bool Succeeded
        {
            get { return Error == null; }
        }

        /// <summary>
        /// Wraps a downloaded file.
        /// </summary>
        public static PackageDownloadResult Success(string path)
        {
            // A success always carries a non-empty path, so callers can hash or delete it without
            // checking for null.
            if (string.IsNullOrEmpty(path))
            {
                throw new System.ArgumentException("A path is required.", "path");
            }
            return new PackageDownloadResult(path, null);
        }

        /// <summary>
        /// Creates a failed download.
        /// </summary>
        public static PackageDownloadResult Failure(ErrorCode code, string detail)
        {
            // The path stays null on failure.
            return new PackageDownloadResult(null, new BrinotoError(code, detail));
        }

        /// <summary>
        /// Wraps an already classified error, so its detail is not discarded.
        /// </summary>
        public static PackageDownloadResult Failure(BrinotoError error)
        {
            if (error == null)
            {
                throw new System.ArgumentNullException("error");
            }
            return new PackageDownloadResult(null, error);
        }
    }
}
