using System.Security.Cryptography;

namespace Brinoto.Core.Updates
{
    /// <summary>
    /// The built-in trust anchor for release manifests: the public key they must be signed with
    /// and the fingerprint that key is pinned to.
    /// </summary>
    /// <remarks>
    /// This source carries no update signing key. <see cref="PublicKey"/> returns an empty key and
    /// <see cref="Fingerprint"/> an empty pin, so <see cref="UpdateReleasePolicy"/> refuses every
    /// manifest as one it cannot verify, and nothing is ever downloaded or installed on its word.
    /// </remarks>
    public static class UpdateTrust
    {
        /// <summary>The manifest verification key (empty: no key is built in).</summary>
        public static RSAParameters PublicKey()
        {
            return new RSAParameters();
        }

        /// <summary>The pinned fingerprint of <see cref="PublicKey"/> (empty: no key is built in).</summary>
        public static string Fingerprint()
        {
            return string.Empty;
        }
    }
}
