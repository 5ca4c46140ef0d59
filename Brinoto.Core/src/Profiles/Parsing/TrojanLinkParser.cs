/*
 * Builds a Trojan profile. UserInfoLink.TryParse does the structural split and validation, and
 * StreamSettingsReader reads the transport and the security layer, with TLS as the default. The
 * unescaped user information becomes the password. Each failure returns at once and carries the
 * warnings gathered so far.
 */
using System.Collections.Generic;
using Brinoto.Core.Errors;
using Brinoto.Core.Secrets;

namespace Brinoto.Core.Profiles.Parsing
{
    /// <summary>
    /// Parses Trojan share links: <c>trojan://password@host:port?...#name</c>.
    /// </summary>
    /// <remarks>
    /// Trojan defaults to TLS when the link names no security layer.
    /// </remarks>
    public sealed class TrojanLinkParser : IProfileLinkParser
    {
        public string Scheme
        {
            get { return "trojan"; }
        }

        public ProxyProtocol Protocol
        {
            get { return ProxyProtocol.Trojan; }
        }

        public ProfileParseResult Parse(string link, string profileId)
        {
            List<ParseWarning> warnings = new List<ParseWarning>();

            UserInfoLink components;
            // TryParse returns null on success, with the parts in components, and otherwise
            // returns the failure to pass straight back.
            ProfileParseResult failure = UserInfoLink.TryParse(link, Scheme, out components);
            if (failure != null)
            {
                return failure;
            }

            TransportSettings transport;
            string unsupported;
            if (!StreamSettingsReader.TryReadTransport(components.Query, warnings, out transport, out unsupported))
            {
                return ProfileParseResult.Failure(
                    BrinotoError.WithArgument(ErrorCode.UnsupportedTransport, "Unsupported Trojan transport: " + unsupported, "transport", unsupported),
                    warnings);
            }

            SecuritySettings security;
            // When security is absent or empty, TLS is used. An explicit "security=none" is still
            // accepted.
            if (!StreamSettingsReader.TryReadSecurity(components.Query, warnings, SecurityKind.Tls, out security, out unsupported))
            {
                return ProfileParseResult.Failure(
                    BrinotoError.WithArgument(ErrorCode.UnsupportedSecurity, "Unsupported Trojan security layer: " + unsupported, "security", unsupported),
                    warnings);
            }

            Profile profile = new Profile(profileId, ProxyProtocol.Trojan, components.Endpoint);
            profile.Transport = transport;
            profile.Security = security;
            // The whole user information is the password; it is not split at ':' the way
            // Shadowsocks credentials are.
            profile.Credentials.Password = new Secret(components.UserInfo);
            profile.DisplayName = components.DisplayName;
            // The flag is set by UserInfoLink only when a #name was present and sanitizing changed
            // it.
            if (components.DisplayNameWasSanitized)
            {
                warnings.Add(ParseWarning.DisplayNameSanitized);
            }

            return ProfileParseResult.Success(profile, warnings);
        }
    }
}
