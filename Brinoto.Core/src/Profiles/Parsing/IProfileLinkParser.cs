namespace Brinoto.Core.Profiles.Parsing
{
    /// <summary>
    /// Turns one share link of a single scheme into a <see cref="Profile"/>.
    /// </summary>
    /// <remarks>
    /// The link is untrusted input. <see cref="Parse"/> never throws on malformed text: every
    /// refusal comes back as a <see cref="ProfileParseResult"/> carrying a stable error code.
    /// </remarks>
    public interface IProfileLinkParser
    {
        /// <summary>The lower-case scheme handled, without <c>://</c>.</summary>
        string Scheme { get; }

        /// <summary>The protocol of the profiles produced.</summary>
        ProxyProtocol Protocol { get; }

        /// <param name="link">The whole link, scheme included.</param>
        /// <param name="profileId">The id given to the profile produced.</param>
        ProfileParseResult Parse(string link, string profileId);
    }
}
