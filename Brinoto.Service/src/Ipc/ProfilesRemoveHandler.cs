/*
 * Handles the remove request: it validates the identifier, asks the registry to remove that
 * profile, and on success drops the profile's cached latency and echoes the identifier back. A
 * registry write error becomes PrivateRegistryUnavailable, and an identifier that matched nothing
 * becomes ProfileNotFound.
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
    /// Removes one profile from the library and forgets its cached measurement.
    /// </summary>
    public sealed class ProfilesRemoveHandler : IRequestHandler
    {
        private readonly ProfileRegistry _profiles;
        private readonly LatencyCache _latency;

        public ProfilesRemoveHandler(ProfileRegistry profiles, LatencyCache latency)
        {
            if (profiles == null)
            {
                throw new ArgumentNullException("profiles");
            }
            if (latency == null)
            {
                throw new ArgumentNullException("latency");
            }

            _profiles = profiles;
            _latency = latency;
        }

        public string Method
        {
            get { return "profiles.remove"; }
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
            // Identifiers over 256 characters are refused before the registry is touched.
            if (request.ProfileId.Length > 256)
            {
                return RequestResult.Failure(ErrorCode.InvalidArgument, "The profile identifier is too long.");
            }

            bool removed;
            try
            {
                // Remove reports false when no profile has that identifier. That case is handled
                // apart from a write error, which throws instead.
                removed = _profiles.Remove(request.ProfileId);
            }
            catch (PlatformQueryException error)
            {
                return RequestResult.Failure(ErrorCode.PrivateRegistryUnavailable, "The stored servers could not be written: " + error.Message);
            }

            if (!removed)
            {
                return RequestResult.Failure(ErrorCode.ProfileNotFound, "No stored profile has that identifier.");
            }

            // Forget runs only after a confirmed removal, so a failed or unmatched request leaves
            // the cache as it was.
            _latency.Forget(request.ProfileId);
            // The response reuses the request type to echo the removed identifier.
            return RequestResult.Success(new ProfileIdRequest { ProfileId = request.ProfileId });
        }
    }
}
