namespace Brinoto.Core.Profiles.Parsing
{
    /// <summary>
    /// Something a link asked for that was changed or left out, without refusing the link.
    /// </summary>
    /// <remarks>
    /// The interface shows each one through the text key <c>ParseWarning_</c> followed by the
    /// member name, so a member must not be renamed.
    /// </remarks>
    public enum ParseWarning
    {
        /// <summary>No warning; never added to a result.</summary>
        None,

        /// <summary>The name in the link carried characters that were removed or shortened.</summary>
        DisplayNameSanitized,

        /// <summary>The link asked to skip certificate validation; the request was not honoured.</summary>
        InsecureCertificateRequestRefused,

        /// <summary>The link named a transport this product does not implement.</summary>
        UnsupportedTransportRequested
    }
}
