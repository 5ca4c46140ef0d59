using System;
using System.Collections.Generic;
using Brinoto.Core.Errors;
using Brinoto.Core.Secrets;

namespace Brinoto.Core.Profiles.Parsing
{
    /// <summary>
    /// Parses Shadowsocks share links into a <see cref="Profile"/>.
    /// </summary>
    /// <remarks>
    /// No general-purpose URI parser is used: the same lax rules apply on every platform.
    /// Two generations of the format are accepted:
    /// <list type="bullet">
    /// <item><description>SIP002: <c>ss://BASE64(method:password)[/]@host:port[/][?plugin=...][#name]</c>.</description></item>
    /// <item><description>Legacy: <c>ss://BASE64(method:password@host:port)[#name]</c>.</description></item>
    /// </list>
    /// Shadowsocks has no transport or security layer, so a profile is always TCP with no TLS.
    /// </remarks>
    public sealed class ShadowsocksLinkParser : IProfileLinkParser
    {
        /// <summary>
        /// Cap on the cipher name, passed to InputGuard.IsAcceptableField in BuildProfile together
        /// with its other character rules.
        /// </summary>
        private const int MaximumMethodLength = 64;

        public string Scheme
        {
            get { return "ss"; }
        }

        public ProxyProtocol Protocol
        {
            get { return ProxyProtocol.Shadowsocks; }
        }

        public ProfileParseResult Parse(string link, string profileId)
        {
            if (string.IsNullOrEmpty(link))
            {
                return ProfileParseResult.Failure(ErrorCode.MalformedLink, "The link is empty.");
            }

            // Same 8192-character cap that UserInfoLink.TryParse applies to the other schemes.
            if (link.Length > 8192)
            {
                return ProfileParseResult.Failure(ErrorCode.LinkTooLarge, "The link exceeds the maximum accepted length.");
            }

            if (InputGuard.ContainsControlCharacters(link))
            {
                return ProfileParseResult.Failure(ErrorCode.ForbiddenCharacters, "The link contains control characters.");
            }

            if (!link.StartsWith("ss://", StringComparison.OrdinalIgnoreCase))
            {
                return ProfileParseResult.Failure(ErrorCode.UnsupportedScheme, "The link does not begin with ss://.");
            }

            string body;
            string fragment;
            // The fragment is removed before the '@' test, so an '@' that appears only in the
            // #name does not send a legacy link down the SIP002 path.
            LinkParsingHelpers.SplitFragment(link.Substring("ss://".Length), out body, out fragment);

            // SIP002 carries an '@' in the authority; the legacy generation does not.
            if (body.IndexOf('@') < 0)
            {
                return ParseLegacy(body, fragment, profileId);
            }

            return ParseSip002(body, fragment, profileId);
        }

        private ProfileParseResult ParseSip002(string body, string fragment, string profileId)
        {
            List<ParseWarning> warnings = new List<ParseWarning>();

            // The query is cut off before the last '@' is searched, so an '@' inside plugin
            // parameters cannot be taken for the authority separator.
            string query = null;
            int questionMark = body.IndexOf('?');
            if (questionMark >= 0)
            {
                query = body.Substring(questionMark + 1);
                body = body.Substring(0, questionMark);
            }

            // SIP002 allows a single trailing slash directly before the query.
            body = body.TrimEnd('/');

            // LastIndexOf keeps any earlier '@' in the credential part. For example,
            // "a@b@host:8388" gives the credential "a@b" and the authority "host:8388".
            int authoritySeparator = body.LastIndexOf('@');
            if (authoritySeparator < 0)
            {
                // The '@' was only inside the query: the authority is in the legacy form.
                return ParseLegacy(body, fragment, profileId);
            }

            string encodedCredential = body.Substring(0, authoritySeparator);
            string authority = body.Substring(authoritySeparator + 1);

            ServerEndpoint endpoint;
            // The address is validated before the credential is decoded. An address failure is
            // returned as-is, with its own error code.
            ProfileParseResult addressFailure = UserInfoLink.TryParseAuthority(authority, out endpoint);
            if (addressFailure != null)
            {
                return addressFailure;
            }

            string credential;
            // Base64 is tried first, and only if that fails is the credential treated as
            // percent-encoded text. A plain "aes-128-gcm:pw" contains ':', which
            // Convert.FromBase64String rejects, so it reaches SafeUnescape unchanged.
            if (!LinkParsingHelpers.TryDecodeBase64(encodedCredential, out credential))
            {
                // Tolerate a plain (percent-encoded) credential as well.
                credential = LinkParsingHelpers.SafeUnescape(encodedCredential);
            }

            string method;
            string password;
            if (!TrySplitCredential(credential, out method, out password))
            {
                return ProfileParseResult.Failure(ErrorCode.MissingRequiredField, "The Shadowsocks credential is not in method:password form.");
            }

            // The query is read only to detect a request to skip certificate checks. No other
            // parameter, plugin included, is copied into the profile.
            IDictionary<string, string> parameters = LinkParsingHelpers.ParseQuery(query);
            StreamSettingsReader.DetectInsecureRequest(parameters, warnings);

            return BuildProfile(profileId, endpoint, method, password, fragment, warnings);
        }

        private ProfileParseResult ParseLegacy(string body, string fragment, string profileId)
        {
            List<ParseWarning> warnings = new List<ParseWarning>();

            // In the legacy form, anything after '?' is discarded without being parsed.
            int questionMark = body.IndexOf('?');
            if (questionMark >= 0)
            {
                body = body.Substring(0, questionMark);
            }

            string decoded;
            // The trailing slash is trimmed before decoding. The decode is capped by
            // MaximumBase64PayloadLength, but the 8192-character link limit already keeps the body
            // shorter than that.
            if (!LinkParsingHelpers.TryDecodeBase64(body.TrimEnd('/'), out decoded))
            {
                return ProfileParseResult.Failure(ErrorCode.InvalidBase64, "The Shadowsocks payload is not valid base64.");
            }

            // The earlier control-character check only saw the encoded text, so the decoded
            // payload is checked again here.
            if (InputGuard.ContainsControlCharacters(decoded))
            {
                return ProfileParseResult.Failure(ErrorCode.ForbiddenCharacters, "The decoded Shadowsocks payload contains control characters.");
            }

            int authoritySeparator = decoded.LastIndexOf('@');
            if (authoritySeparator < 0)
            {
                return ProfileParseResult.Failure(ErrorCode.MalformedLink, "The decoded Shadowsocks payload has no server address.");
            }

            string credential = decoded.Substring(0, authoritySeparator);
            ServerEndpoint endpoint;
            ProfileParseResult addressFailure = UserInfoLink.TryParseAuthority(decoded.Substring(authoritySeparator + 1), out endpoint);
            if (addressFailure != null)
            {
                return addressFailure;
            }

            string method;
            string password;
            if (!TrySplitCredential(credential, out method, out password))
            {
                return ProfileParseResult.Failure(ErrorCode.MissingRequiredField, "The Shadowsocks credential is not in method:password form.");
            }

            return BuildProfile(profileId, endpoint, method, password, fragment, warnings);
        }

        private ProfileParseResult BuildProfile(
            string profileId,
            ServerEndpoint endpoint,
            string method,
            string password,
            string fragment,
            IList<ParseWarning> warnings)
        {
            // The method gets the full field check. The password only gets a length limit, so any
            // characters are kept.
            if (!InputGuard.IsAcceptableField(method, MaximumMethodLength))
            {
                return ProfileParseResult.Failure(ErrorCode.InvalidFieldValue, "The Shadowsocks cipher name is malformed or too long.");
            }

            if (password.Length > 1024)
            {
                return ProfileParseResult.Failure(ErrorCode.InvalidFieldValue, "The Shadowsocks password exceeds the maximum credential length.");
            }

            // Transport and security are always fixed to TCP and none here; no link parameter
            // changes them.
            Profile profile = new Profile(profileId, ProxyProtocol.Shadowsocks, endpoint);
            profile.Transport = new TransportSettings(TransportKind.Tcp);
            profile.Security = new SecuritySettings(SecurityKind.None);
            profile.Credentials.Password = new Secret(password);
            // The cipher name is stored lower-cased, so "AES-256-GCM" becomes "aes-256-gcm".
            profile.Credentials.EncryptionMethod = method.ToLowerInvariant();

            // The sanitizer is called even when the fragment is null. The warning is added only
            // when a fragment existed and sanitizing changed it.
            String displayName = InputGuard.SanitizeDisplayName(fragment);
            profile.DisplayName = displayName;
            if (fragment != null && !string.Equals(fragment, displayName, StringComparison.Ordinal))
            {
                warnings.Add(ParseWarning.DisplayNameSanitized);
            }

            return ProfileParseResult.Success(profile, warnings);
        }

        /// <summary>Splits <c>method:password</c> at the first colon. The password may contain colons.</summary>
        private static bool TrySplitCredential(string value, out string method, out string password)
        {
            // The outputs are set to empty first, so they are defined even when the method returns
            // false.
            method = string.Empty;
            password = string.Empty;

            int separator = value.IndexOf(':');
            // Rejects a missing colon (-1), an empty method (colon at index 0) and an empty
            // password (colon last). For example, "chacha20-ietf-poly1305:a:b" splits into that
            // method and the password "a:b".
            if (separator <= 0 || separator == value.Length - 1)
            {
                return false;
            }

            method = value.Substring(0, separator);
            password = value.Substring(separator + 1);
            return true;
        }
    }
}
