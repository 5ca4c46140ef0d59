/*
 * Handles the duplicate request: it validates the identifier, looks up the source profile and
 * builds a new profile from the source's fields. It then stores that profile and returns it in
 * editable form. The copy gets a fresh identifier, a manual origin with no subscription, and a
 * name derived from the source's sanitised name.
 */
using System;
using System.Globalization;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Core.Profiles;
using Brinoto.Core.Profiles.Parsing;
using Brinoto.Service.Profiles;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Writes a copy of a stored profile under a fresh identifier and a manual origin.
    /// </summary>
    /// <remarks>
    /// The copy is a manual profile rather than one kept with its source: editing it then edits the copy, and deleting
    /// it never leaves a subscription believing it still owns that server.
    /// </remarks>
    public sealed class ProfilesDuplicateHandler : IRequestHandler
    {
        private readonly ProfileRegistry _profiles;

        public ProfilesDuplicateHandler(ProfileRegistry profiles)
        {
            if (profiles == null)
            {
                throw new ArgumentNullException("profiles");
            }
            _profiles = profiles;
        }

        public string Method
        {
            get { return "profiles.duplicate"; }
        }

        public bool IsExpensive
        {
            get { return false; }
        }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            ProfileIdRequest request = IpcJson.TryDeserialize<ProfileIdRequest>(payloadJson);
            if (request == null || string.IsNullOrEmpty(request.ProfileId))
            {
                return RequestResult.Failure(ErrorCode.MalformedPayload, "The request carries no profile identifier.");
            }
            // An identifier longer than 256 characters is refused before any lookup, so the
            // registry never sees it.
            if (request.ProfileId.Length > 256)
            {
                return RequestResult.Failure(ErrorCode.InvalidArgument, "The profile identifier is too long.");
            }

            Profile source = _profiles.Find(request.ProfileId);
            if (source == null)
            {
                return RequestResult.Failure(ErrorCode.ProfileNotFound, "No stored profile has that identifier.");
            }

            // The "N" format renders the Guid as 32 hex digits with no hyphens. The endpoint is
            // built again from the source's host and port.
            Profile copy = new Profile(Guid.NewGuid().ToString("N"), source.Protocol, new ServerEndpoint(source.Endpoint.Host, source.Endpoint.Port));
            copy.DisplayName = Name(source);
            copy.Origin = ProfileOrigin.Manual;
            // With no subscription identifier set, the copy stays tied to no feed, whatever the
            // source belonged to.
            copy.SubscriptionId = null;
            copy.Transport = source.Transport;
            copy.Security = source.Security;
            // Transport, security and credentials are assigned straight from the source.
            copy.Credentials = source.Credentials;
            _profiles.Store(copy);
            // Capabilities are passed as null here, unlike in the update path.
            return RequestResult.Success(ProfileEditableMapper.ToContract(copy, null));
        }

        private static string Name(Profile source)
        {
            // A null sanitised name is treated like an empty one, so both of them produce the
            // plain name "Copy".
            string name = InputGuard.SanitizeDisplayName(source.DisplayName) ?? string.Empty;
            if (name.Length == 0)
            {
                return "Copy";
            }

            string candidate = string.Format(CultureInfo.InvariantCulture, "{0} (copy)", name);
            // The result is capped at 128 characters. For example, a 125-character name plus "
            // (copy)" gives 132 characters, which are cut to 128, leaving the name followed by "
            // (c".
            return candidate.Length <= 128 ? candidate : candidate.Substring(0, 128);
        }
    }
}
