namespace Brinoto.Core.Updates
{
    /// <summary>
    /// The descriptive part of a verified release manifest.
    /// </summary>
    public sealed class UpdateManifest
    {
        internal UpdateManifest(ProductVersion version, string releaseNotes, string releasedAt)
        {
            Version = version;
            ReleaseNotes = releaseNotes;
            ReleasedAt = releasedAt;
        }

        public ProductVersion Version { get; private set; }

        /// <summary>The release notes as the manifest gives them, or <c>null</c>.</summary>
        public string ReleaseNotes { get; private set; }

        /// <summary>The release date as the manifest gives it, or <c>null</c>.</summary>
        public string ReleasedAt { get; private set; }
    }

    /// <summary>
    /// A release a verified manifest offers: which version, where its package is, and the size and
    /// SHA-256 hash the downloaded package must have.
    /// </summary>
    public sealed class UpdateOffer
    {
        internal UpdateOffer(UpdateManifest manifest, string url, string fileName, long size, string sha256)
        {
            Manifest = manifest;
            Url = url;
            FileName = fileName;
            Size = size;
            Sha256 = sha256;
        }

        public ProductVersion Version
        {
            get { return Manifest.Version; }
        }

        public UpdateManifest Manifest { get; private set; }

        /// <summary>The package address; downloads check it with <see cref="UpdateUrlPolicy"/>.</summary>
        public string Url { get; private set; }

        /// <summary>The package file name: a plain name, no directory part.</summary>
        public string FileName { get; private set; }

        /// <summary>The package size in bytes.</summary>
        public long Size { get; private set; }

        /// <summary>The package SHA-256 hash in hexadecimal.</summary>
        public string Sha256 { get; private set; }
    }
}
