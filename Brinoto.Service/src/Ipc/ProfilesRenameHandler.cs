/*
 * Handles the rename request: it validates the identifier and the length of the new name, then
 * asks the registry to rename the profile in place and echoes the identifier. Write errors and
 * unknown identifiers come back as failure results, with the same codes and messages the remove
 * handler uses.
 */
using System;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Platform;
using Brinoto.Service.Profiles;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Rewrites the display name a profile carries in place.
    /// </summary>
    public sealed class ProfilesRenameHandler : IRequestHandler
    {
        private readonly ProfileRegistry _profiles;

        public ProfilesRenameHandler(ProfileRegistry profiles)
        {
            if (profiles == null)
            {
                throw new ArgumentNullException("profiles");
            }

            _profiles = profiles;
        }

        public string Method
        {
            get { return "profiles.rename"; }
        }

        public bool IsExpensive
        {
            get { return false; }
        }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            ProfileRenameRequest request = IpcJson.TryDeserialize<ProfileRenameRequest>(payloadJson);
            if (request == null || string.IsNullOrEmpty(request.ProfileId))
            {
                return RequestResult.Failure(ErrorCode.MalformedPayload, "The request carries no profile identifier.");
            }
            if (request.ProfileId.Length > 256)
            {
                return RequestResult.Failure(ErrorCode.InvalidArgument, "The profile identifier is too long.");
            }
            // A null name passes this check; only a name longer than 8192 characters is refused
            // here. Any further shaping of the name is left to the registry.
            if (request.DisplayName != null && request.DisplayName.Length > 8192)
            {
                return RequestResult.Failure(ErrorCode.InvalidArgument, "The display name is too long.");
            }

            bool renamed;
            try
            {
                // Rename returns false when nothing has that identifier; a write error throws
                // instead and is caught below.
                renamed = _profiles.Rename(request.ProfileId, request.DisplayName);
            }
            catch (PlatformQueryException error)
            {
                return RequestResult.Failure(ErrorCode.PrivateRegistryUnavailable, "The stored servers could not be written: " + error.Message);
            }

            if (!renamed)
            {
                return RequestResult.Failure(ErrorCode.ProfileNotFound, "No stored profile has that identifier.");
            }

            // Success echoes the identifier instead of returning the renamed profile.
            return RequestResult.Success(new ProfileIdRequest { ProfileId = request.ProfileId });
        }
    }
}
