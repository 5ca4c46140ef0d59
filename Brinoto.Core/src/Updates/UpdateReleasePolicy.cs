using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Brinoto.Core.Errors;

namespace Brinoto.Core.Updates
{
    /// <summary>
    /// Decides whether a release manifest is trusted and whether it offers an update.
    /// </summary>
    /// <remarks>
    /// <para>
    /// In order: the key must be a usable RSA key matching its pinned fingerprint; the document
    /// must be signed; the signature must verify over the manifest bytes; the verified manifest
    /// must name a version, a package address, a plain file name, a size and a SHA-256 hash. Only
    /// then is the offered version compared with the installed one, and only a strictly newer
    /// version is Available: an older one is never offered, whatever its signature.
    /// </para>
    /// <para>
    /// Nothing here bypasses the signature: a refusal at any step is final.
    /// </para>
    /// </remarks>
    public static class UpdateReleasePolicy
    {
        /// <param name="manifest">The document as <see cref="UpdateManifestParser.Parse"/> read it.</param>
        /// <param name="installed">The version installed now.</param>
        /// <param name="publicKey">The key the manifest must be signed with.</param>
        /// <param name="fingerprint">The fingerprint <paramref name="publicKey"/> is pinned to (see <see cref="Fingerprint"/>).</param>
        public static UpdateEvaluation Evaluate(SignedUpdateManifest manifest, ProductVersion installed, RSAParameters publicKey, string fingerprint)
        {
            if (installed == null)
            {
                throw new ArgumentNullException("installed");
            }

            if (manifest == null)
            {
                return Refuse(ErrorCode.UpdateManifestRejected, "There is no manifest to evaluate.");
            }

            if (manifest.Error != null)
            {
                return new UpdateEvaluation(UpdateEvaluationKind.Refused, null, manifest.Error);
            }

            if (publicKey.Modulus == null || publicKey.Modulus.Length == 0 || publicKey.Exponent == null || publicKey.Exponent.Length == 0)
            {
                return Refuse(ErrorCode.UpdateSignatureInvalid, "No update signing key is available, so the manifest cannot be verified.");
            }

            if (string.IsNullOrEmpty(fingerprint) || !string.Equals(Fingerprint(publicKey), fingerprint, StringComparison.OrdinalIgnoreCase))
            {
                return Refuse(ErrorCode.UpdateSignatureInvalid, "The verification key does not match its pinned fingerprint.");
            }

            if (manifest.Signature == null || manifest.Signature.Length == 0)
            {
                return Refuse(ErrorCode.UpdateSignatureInvalid, "The manifest is unsigned.");
            }

            if (!Verify(manifest.Content, manifest.Signature, publicKey))
            {
                return Refuse(ErrorCode.UpdateSignatureInvalid, "The manifest signature does not verify.");
            }

            UpdateManifestParser.ManifestFields fields = UpdateManifestParser.ReadFields(manifest.Content);
            if (fields == null)
            {
                return Refuse(ErrorCode.UpdateManifestRejected, "The signed manifest is not readable.");
            }

            ProductVersion offered;
            if (!ProductVersion.TryParse(fields.Version, out offered))
            {
                return Refuse(ErrorCode.UpdateManifestRejected, "The manifest does not name a version.");
            }

            if (string.IsNullOrEmpty(fields.Url))
            {
                return Refuse(ErrorCode.UpdateManifestRejected, "The manifest does not name a package address.");
            }

            if (!IsPlainFileName(fields.FileName))
            {
                return Refuse(ErrorCode.UpdateManifestRejected, "The manifest's package file name is not a plain file name.");
            }

            if (fields.Size <= 0)
            {
                return Refuse(ErrorCode.UpdateManifestRejected, "The manifest does not give the package size.");
            }

            if (string.IsNullOrEmpty(fields.Sha256))
            {
                return Refuse(ErrorCode.UpdateManifestRejected, "The manifest does not give a SHA-256 package hash.");
            }

            int comparison = offered.CompareTo(installed);
            if (comparison == 0)
            {
                return new UpdateEvaluation(UpdateEvaluationKind.UpToDate, null, null);
            }

            if (comparison < 0)
            {
                return new UpdateEvaluation(UpdateEvaluationKind.NotNewer, null, null);
            }

            UpdateManifest described = new UpdateManifest(offered, fields.ReleaseNotes, fields.ReleasedAt);
            UpdateOffer offer = new UpdateOffer(described, fields.Url, fields.FileName, fields.Size, fields.Sha256);
            return new UpdateEvaluation(UpdateEvaluationKind.Available, offer, null);
        }

        /// <summary>
        /// The fingerprint a key is pinned by: the lower-case hexadecimal SHA-256 of its modulus
        /// followed by its exponent, both big-endian as <see cref="RSAParameters"/> holds them.
        /// </summary>
        public static string Fingerprint(RSAParameters publicKey)
        {
            byte[] modulus = publicKey.Modulus ?? new byte[0];
            byte[] exponent = publicKey.Exponent ?? new byte[0];
            byte[] material = new byte[modulus.Length + exponent.Length];
            Buffer.BlockCopy(modulus, 0, material, 0, modulus.Length);
            Buffer.BlockCopy(exponent, 0, material, modulus.Length, exponent.Length);

            using (SHA256 hasher = SHA256.Create())
            {
                byte[] hash = hasher.ComputeHash(material);
                StringBuilder text = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    text.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                }

                return text.ToString();
            }
        }

        private static UpdateEvaluation Refuse(ErrorCode code, string detail)
        {
            return new UpdateEvaluation(UpdateEvaluationKind.Refused, null, new BrinotoError(code, detail));
        }

        private static bool Verify(byte[] content, byte[] signature, RSAParameters publicKey)
        {
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(publicKey);
                    return rsa.VerifyData(content, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (CryptographicException)
            {
                // A key that cannot be imported verifies nothing.
                return false;
            }
        }

        /// <summary>
        /// A name the download directory can hold as it is: no directory part, no reserved or
        /// invalid characters, not "." or "..".
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            if (name == "." || name == "..")
            {
                return false;
            }

            foreach (char character in name)
            {
                if (character < ' ' || "<>:\"/\\|?*".IndexOf(character) >= 0)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
