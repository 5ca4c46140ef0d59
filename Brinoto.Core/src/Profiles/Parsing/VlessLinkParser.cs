/*
 * Turns a VLESS share link into a profile in a fixed order. UserInfoLink first splits out the user
 * information, endpoint, query and name. StreamSettingsReader then reads the transport and the
 * security layer from that query, and only after both succeed is the profile built. One warnings
 * list runs through both readers, so a failure after the split still returns the warnings gathered
 * so far.
 */
using System.Collections.Generic;
using Brinoto.Core.Errors;
using Brinoto.Core.Secrets;

namespace Brinoto.Core.Profiles.Parsing
{
    /// <summary>
    /// Parses VLESS share links: <c>vless://uuid@host:port?type=...&amp;security=...#name</c>.
    /// </summary>
    /// <remarks>
    /// VLESS has no security layer of its own, so a link that names none gets none.
    /// </remarks>
    public sealed class VlessLinkParser : IProfileLinkParser
    {
        public string Scheme
        {
            get { return "vless"; }
        }

        public ProxyProtocol Protocol
        {
            get { return ProxyProtocol.Vless; }
        }

        public ProfileParseResult Parse(string link, string profileId)
        {
            List<ParseWarning> warnings = new List<ParseWarning>();

            UserInfoLink components;
            // A null result means the split succeeded; any other value is returned as the refusal,
            // before any warning has been collected.
            ProfileParseResult failure = UserInfoLink.TryParse(link, Scheme, out components);
            if (failure != null)
            {
                return failure;
            }

            TransportSettings transport;
            string unsupported;
            // On refusal, unsupported holds the transport value that was named; it goes into both
            // the message and the error argument.
            if (!StreamSettingsReader.TryReadTransport(components.Query, warnings, out transport, out unsupported))
            {
                return ProfileParseResult.Failure(
                    BrinotoError.WithArgument(ErrorCode.UnsupportedTransport, "Unsupported VLESS transport: " + unsupported, "transport", unsupported),
                    warnings);
            }

            SecuritySettings security;
            if (!StreamSettingsReader.TryReadSecurity(components.Query, warnings, SecurityKind.None, out security, out unsupported))
            {
                return ProfileParseResult.Failure(
                    BrinotoError.WithArgument(ErrorCode.UnsupportedSecurity, "Unsupported VLESS security layer: " + unsupported, "security", unsupported),
                    warnings);
            }

            // An absent or empty flow means none.
            string flow;
            components.Query.TryGetValue("flow", out flow);
            if (string.IsNullOrEmpty(flow))
            {
                flow = null;
            }

            Profile profile = new Profile(profileId, ProxyProtocol.Vless, components.Endpoint);
            profile.Transport = transport;
            profile.Security = security;
            // The user information is the user id (a UUID).
            profile.Credentials.UserId = new Secret(components.UserInfo);
            profile.Credentials.Flow = flow;
            profile.DisplayName = components.DisplayName;
            // The name was already cleaned during the split; here its flag only becomes a warning.
            if (components.DisplayNameWasSanitized)
            {
                warnings.Add(ParseWarning.DisplayNameSanitized);
            }

            // A success can still carry warnings, such as DisplayNameSanitized or ones the stream
            // readers added.
            return ProfileParseResult.Success(profile, warnings);
        }
    }
}
