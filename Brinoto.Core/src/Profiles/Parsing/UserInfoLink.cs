using System;
using System.Collections.Generic;
using System.Globalization;
using Brinoto.Core.Errors;

namespace Brinoto.Core.Profiles.Parsing
{
    /// <summary>
    /// Splits a URI-protocol share link (<c>protocol://userinfo@host:port?query#fragment</c>) into
    /// its parts without invoking any general-purpose URI parser.
    /// </summary>
    /// <remarks>
    /// A strict hand-rolled split gives identical results on every platform and rejects hostile
    /// input early. Only the authority, query and fragment are interpreted; the user-information
    /// portion is unescaped but otherwise returned unparsed to the caller, which knows its semantics.
    /// </remarks>
    internal sealed class UserInfoLink
    {
        /// <summary>
        /// Private, so instances exist only through TryParse, after every check has passed.
        /// </summary>
        private UserInfoLink(string userInfo, ServerEndpoint endpoint, IDictionary<string, string> query, String displayName, bool displayNameWasSanitized)
        {
            UserInfo = userInfo;
            Endpoint = endpoint;
            Query = query;
            DisplayName = displayName;
            DisplayNameWasSanitized = displayNameWasSanitized;
        }

        internal string UserInfo { get; private set; }

        internal ServerEndpoint Endpoint { get; private set; }

        internal IDictionary<string, string> Query { get; private set; }

        internal String DisplayName { get; private set; }

        internal bool DisplayNameWasSanitized { get; private set; }

        internal static ProfileParseResult TryParse(string link, string expectedScheme, out UserInfoLink result)
        {
            result = null;

            if (string.IsNullOrEmpty(link))
            {
                return ProfileParseResult.Failure(ErrorCode.MalformedLink, "The link is empty.");
            }

            // The limit is also attached as the "maximum" argument of the error, formatted with
            // the invariant culture.
            if (link.Length > 8192)
            {
                return ProfileParseResult.Failure(
                    BrinotoError.WithArgument(
                        ErrorCode.LinkTooLarge,
                        string.Format(CultureInfo.InvariantCulture, "The link is {0} characters; the maximum is {1}.", link.Length, 8192),
                        "maximum",
                        8192.ToString(CultureInfo.InvariantCulture)));
            }

            // This check runs on the raw link, before any percent-unescaping.
            if (InputGuard.ContainsControlCharacters(link))
            {
                return ProfileParseResult.Failure(ErrorCode.ForbiddenCharacters, "The link contains control characters.");
            }

            string separator = expectedScheme + "://";
            // The prefix match ignores case. Its length is then used to strip the prefix, whatever
            // case was written.
            if (!link.StartsWith(separator, StringComparison.OrdinalIgnoreCase))
            {
                return ProfileParseResult.Failure(ErrorCode.UnsupportedScheme, "The link does not begin with " + separator + ".");
            }

            string body;
            string rawFragment;
            // The fragment is removed first, so a '?' or '@' inside the #name cannot affect the
            // splits that follow.
            LinkParsingHelpers.SplitFragment(link.Substring(separator.Length), out body, out rawFragment);

            string rawQuery = null;
            // The first '?' left after the fragment is removed starts the query.
            int questionMark = body.IndexOf('?');
            if (questionMark >= 0)
            {
                rawQuery = body.Substring(questionMark + 1);
                body = body.Substring(0, questionMark);
            }

            // A trailing slash is tolerated; clients emit it inconsistently.
            body = body.TrimEnd('/');

            int authoritySeparator = body.LastIndexOf('@');
            if (authoritySeparator < 0)
            {
                return ProfileParseResult.Failure(ErrorCode.MalformedLink, "The link has no user information separator.");
            }

            // Unescaping happens after the split, so an encoded %40 cannot move the separator. For
            // example, "p%40ss@h:1" splits at the real '@' and yields "p@ss".
            string userInfo = LinkParsingHelpers.SafeUnescape(body.Substring(0, authoritySeparator));
            string authority = body.Substring(authoritySeparator + 1);

            if (userInfo.Length == 0)
            {
                return ProfileParseResult.Failure(ErrorCode.MissingRequiredField, "The link carries no user information.");
            }

            // The length is measured after unescaping, so "%41" counts as one character.
            if (userInfo.Length > 1024)
            {
                return ProfileParseResult.Failure(ErrorCode.InvalidFieldValue, "The user information exceeds the maximum credential length.");
            }

            ServerEndpoint endpoint;
            ProfileParseResult addressFailure = TryParseAuthority(authority, out endpoint);
            if (addressFailure != null)
            {
                return addressFailure;
            }

            string displayName = InputGuard.SanitizeDisplayName(rawFragment);
            // Set only when a fragment was present and sanitizing changed it; a missing fragment
            // never raises the flag.
            bool sanitizedName = rawFragment != null && !string.Equals(rawFragment, displayName, StringComparison.Ordinal);

            result = new UserInfoLink(
                userInfo,
                endpoint,
                LinkParsingHelpers.ParseQuery(rawQuery),
                displayName,
                sanitizedName);
            return null;
        }

        internal static ProfileParseResult TryParseAuthority(string authority, out ServerEndpoint endpoint)
        {
            endpoint = null;

            if (string.IsNullOrEmpty(authority))
            {
                return ProfileParseResult.Failure(ErrorCode.InvalidServerAddress, "The link carries no server address.");
            }

            string host;
            string portText;

            // Bracketed IPv6 form: "[::1]:443" gives the host "::1" and the port text "443". Text
            // after ']' must begin with ':', or the port is reported as missing.
            if (authority[0] == '[')
            {
                int closing = authority.IndexOf(']');
                if (closing < 0)
                {
                    return ProfileParseResult.Failure(ErrorCode.InvalidServerAddress, "The IPv6 address literal is not closed.");
                }

                host = authority.Substring(1, closing - 1);
                string rest = authority.Substring(closing + 1);
                if (!rest.StartsWith(":", StringComparison.Ordinal))
                {
                    return ProfileParseResult.Failure(ErrorCode.InvalidPort, "The link carries no port.");
                }

                portText = rest.Substring(1);
            }
            else
            {
                // The last colon splits host from port. For example, "example.com:8443" gives the
                // host "example.com" and the port text "8443".
                int colon = authority.LastIndexOf(':');
                if (colon < 0)
                {
                    return ProfileParseResult.Failure(ErrorCode.InvalidPort, "The link carries no port.");
                }

                host = authority.Substring(0, colon);
                portText = authority.Substring(colon + 1);
            }

            // The host is validated before the port, so an authority with both faults reports the
            // address error.
            if (!InputGuard.IsValidHost(host))
            {
                return ProfileParseResult.Failure(ErrorCode.InvalidServerAddress, "The server address is not a valid host name or IP address.");
            }

            int port;
            if (!InputGuard.TryParsePort(portText, out port))
            {
                return ProfileParseResult.Failure(ErrorCode.InvalidPort, "The port is not a number between 1 and 65535.");
            }

            // For IPv6, the endpoint stores the host without its brackets.
            endpoint = new ServerEndpoint(host, port);
            return null;
        }
    }
}
