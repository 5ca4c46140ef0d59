namespace Brinoto.Core.Compatibility
{
    /// <summary>
    /// How far a Windows version is supported. The name is shown as it is, so members are not renamed.
    /// </summary>
    public enum OsTier
    {
        /// <summary>Older than Windows 7 Service Pack 1, or not a Windows NT version this product knows.</summary>
        Unsupported,

        /// <summary>Windows 7 Service Pack 1, Windows 8 and Windows 8.1 (and their server releases).</summary>
        Legacy,

        /// <summary>Windows 10 and later (and their server releases).</summary>
        Supported
    }
}
