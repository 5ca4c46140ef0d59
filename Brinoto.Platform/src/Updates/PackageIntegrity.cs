/*
 * Verifies a downloaded file against the size and SHA-256 hash the manifest states, returning null
 * on a match and an error otherwise; DownloadProgress carries the running byte counts the download
 * reports while copying.
 */
using System;
using Brinoto.Core.Updates;
using System.Security.Cryptography;
using System.Globalization;
using System.Text;

namespace Brinoto.Platform.Updates
{
    using System.IO;
    using Brinoto.Core.Errors;

    /// <summary>
    /// Received is the cumulative byte count so far, and Total is the expected package size. The
    /// download creates one after each chunk it writes.
    /// </summary>
    public sealed class DownloadProgress
    {
        public DownloadProgress(long received, long total) { Received = received; Total = total; }
        public long Received { get; private set; }
        public long Total { get; private set; }
    }

    // Measures a downloaded package against what the signed manifest says it should be.
    public static class PackageIntegrity
    {
        const int BufferBytes = 65536;

        /// <summary>
        /// Returns null only when the file exists, has exactly expectedSize bytes and its hash
        /// matches. A missing file, a wrong length, a read failure or a different hash each return
        /// an error instead.
        /// </summary>
        public static BrinotoError Check(string path, long expectedSize, string expectedSha256)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("A path is required.", "path");

            FileInfo info;

            try
            {
                info = new FileInfo(path);
                // A missing file is rejected before any length is read.
                if (!info.Exists) return new BrinotoError(ErrorCode.UpdatePackageRejected, "The package is not on disk.");
            }
            catch (IOException exception) { return new BrinotoError(ErrorCode.UpdatePackageRejected, "The package could not be read: " + exception.Message); }

            // Size is checked before hashing. A file of the wrong length cannot pass whatever its contents are,
            // and hashing a multi-hundred-megabyte download only to learn that is the wrong cost to pay.
            if (info.Length != expectedSize)
                return new BrinotoError(ErrorCode.UpdateSizeMismatch, "The package is " + info.Length.ToString(CultureInfo.InvariantCulture) + " bytes and the manifest says " + expectedSize.ToString(CultureInfo.InvariantCulture) + ".");

            string actual;

            try { actual = Sha256(path); }
            catch (IOException exception) { return new BrinotoError(ErrorCode.UpdatePackageRejected, "The package could not be read: " + exception.Message); }
            catch (UnauthorizedAccessException exception) { return new BrinotoError(ErrorCode.UpdatePackageRejected, "The package could not be read: " + exception.Message); }

            // The comparison ignores case, so a manifest hash in upper-case hex still matches the
            // lower-case text that Sha256 produces.
            if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                return new BrinotoError(ErrorCode.UpdateSizeMismatch, "The package hash does not match the one the signed manifest states.");

            return null;
        }

        /// <summary>
        /// Hashes the file as a stream and renders the 32-byte digest as 64 lower-case hex
        /// characters, two per byte. For example, a byte of 10 becomes "0a".
        /// </summary>
        public static string Sha256(string path)
        {
            using (var hasher = SHA256.Create())
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferBytes))
            {
                var bytes = hasher.ComputeHash(input);
                var text = new StringBuilder(bytes.Length * 2);
                foreach (var value in bytes) text.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                return text.ToString();
            }
        }
    }
}
