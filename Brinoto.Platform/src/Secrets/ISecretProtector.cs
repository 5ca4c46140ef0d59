namespace Brinoto.Platform.Secrets
{
    /// <summary>
    /// Encrypts secrets before they are written to disk and decrypts them when read back.
    /// </summary>
    public interface ISecretProtector
    {
        byte[] Protect(byte[] plaintext);

        /// <summary>
        /// Throws <see cref="PlatformQueryException"/> when the data cannot be decrypted here,
        /// for example when it was protected on another machine.
        /// </summary>
        byte[] Unprotect(byte[] data);
    }
}
