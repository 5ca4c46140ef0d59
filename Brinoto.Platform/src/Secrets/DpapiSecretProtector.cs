using System;
using System.Security.Cryptography;

namespace Brinoto.Platform.Secrets
{
    /// <summary>
    /// Protects secrets with DPAPI in the machine scope, so the service can read them whoever
    /// is signed in, together with entropy from a file only SYSTEM and Administrators can read.
    /// A process of another user on the same machine therefore cannot decrypt them through
    /// DPAPI alone.
    /// </summary>
    public sealed class DpapiSecretProtector : ISecretProtector
    {
        private readonly FileEntropySource _entropy;

        public DpapiSecretProtector(FileEntropySource entropy)
        {
            if (entropy == null)
            {
                throw new ArgumentNullException("entropy");
            }

            _entropy = entropy;
        }

        /// <inheritdoc />
        public byte[] Protect(byte[] plaintext)
        {
            if (plaintext == null)
            {
                throw new ArgumentNullException("plaintext");
            }

            try
            {
                return ProtectedData.Protect(plaintext, _entropy.GetEntropy(), DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException exception)
            {
                throw new PlatformQueryException("A secret could not be encrypted: " + exception.Message, exception);
            }
        }

        /// <inheritdoc />
        public byte[] Unprotect(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            try
            {
                return ProtectedData.Unprotect(data, _entropy.GetEntropy(), DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException exception)
            {
                throw new PlatformQueryException("A secret could not be decrypted on this machine: " + exception.Message, exception);
            }
        }
    }
}
