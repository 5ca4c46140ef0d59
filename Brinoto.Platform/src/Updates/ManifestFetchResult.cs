using Brinoto.Core.Errors;

namespace Brinoto.Platform.Updates
{
    /// <summary>
    /// Outcome of asking for the release manifest.
    ///
    /// The document is returned as received, not parsed here, so reading bytes from the
    /// network and deciding what they mean stay separated.
    /// </summary>
    public sealed class ManifestFetchResult
    {
        /// <summary>
        /// Exactly one of document and error is set; Succeeded relies on the error alone.
        /// </summary>
        private ManifestFetchResult(string document, BrinotoError error)
        {
            Document = document;
            Error = error;
        }

        /// <summary>The manifest document, when retrieval succeeded.</summary>
        public string Document { get; private set; }

        /// <summary>Why retrieval failed, when it did.</summary>
        public BrinotoError Error { get; private set; }

        /// <summary>Whether the manifest was retrieved.</summary>
        public bool Succeeded
        {
            get { return Error == null; }
        }

        /// <summary>
        /// Wraps a retrieved document.
        /// </summary>
        public static ManifestFetchResult Success(string document)
        {
            // Refusing null keeps a successful result from carrying no document; an empty string
            // is still accepted.
            if (document == null)
            {
                throw new System.ArgumentNullException("document");
            }
            return new ManifestFetchResult(document, null);
        }

        /// <summary>
        /// Creates a failed retrieval.
        /// </summary>
        public static ManifestFetchResult Failure(ErrorCode code, string detail)
        {
            // The document stays null on failure, so callers must check Succeeded before reading
            // it.
            return new ManifestFetchResult(null, new BrinotoError(code, detail));
        }

        /// <summary>
        /// Wraps an already classified error, so its detail is not discarded.
        /// </summary>
        public static ManifestFetchResult Failure(BrinotoError error)
        {
            if (error == null)
            {
                throw new System.ArgumentNullException("error");
            }
            return new ManifestFetchResult(null, error);
        }
    }
}
