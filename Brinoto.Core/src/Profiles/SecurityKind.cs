namespace Brinoto.Core.Profiles
{
    /// <summary>
    /// The security layer wrapped around the transport.
    /// </summary>
    /// <remarks>
    /// Stored by member name, so a member must never be renamed. <see cref="Unknown"/> is only a
    /// placeholder for a value that could not be read.
    /// </remarks>
    public enum SecurityKind
    {
        Unknown,
        None,
        Tls,
        Reality
    }
}
