/*
 * Handles the add request: it reads a link from the payload, hands the text to the registry, which
 * parses and stores it, and turns the registry's import result into a response. The three counts
 * are copied straight from that result. The loop over outcomes then builds a summary for each
 * stored profile and a rejection entry for each failed line, and it skips duplicates. A registry
 * write error comes back as a failure result, so the caller never sees the exception.
 */
using System;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Engines;
using Brinoto.Platform;
using Brinoto.Service.Profiles;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Parses a pasted link and stores every profile it yields.
    /// </summary>
    public sealed class ProfilesAddHandler : IRequestHandler
    {
        private readonly ProfileRegistry _profiles;
        /// <summary>
        /// The engine is fetched through this delegate on each request instead of being held. If it
        /// yields null, ProfileSummaryMapper.Evaluate gives no verdict and every summary's
        /// compatibility becomes Unknown.
        /// </summary>
        private readonly Func<IProxyEngine> _engine;

        public ProfilesAddHandler(ProfileRegistry profiles, Func<IProxyEngine> engine)
        {
            if (profiles == null)
            {
                throw new ArgumentNullException("profiles");
            }
            if (engine == null)
            {
                throw new ArgumentNullException("engine");
            }

            _profiles = profiles;
            _engine = engine;
        }

        public string Method
        {
            get { return "profiles.add"; }
        }

        public bool IsExpensive
        {
            get
            {
                // A paste can carry a whole feed body rather than one link.
                return true;
            }
        }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            ProfileLinkRequest request = IpcJson.TryDeserialize<ProfileLinkRequest>(payloadJson);
            if (request == null || string.IsNullOrEmpty(request.Link))
            {
                return RequestResult.Failure(ErrorCode.MalformedPayload, "The import request carries no link.");
            }

            ImportResult result;
            try
            {
                // Parsing and storing happen in this one call. Only PlatformQueryException is
                // turned into a result here.
                result = _profiles.Add(request.Link);
            }
            catch (PlatformQueryException error)
            {
                return RequestResult.Failure(ErrorCode.PrivateRegistryUnavailable, "The stored servers could not be written: " + error.Message);
            }

            // The engine is read once, before the loop, so every summary in one response is judged
            // against the same engine.
            IProxyEngine engine = _engine();
            ProfileImportResponse response = new ProfileImportResponse();
            response.Imported = result.Imported;
            response.Rejected = result.Rejected;
            response.Duplicates = result.Duplicates;
            foreach (ImportOutcome outcome in result.Outcomes)
            {
                // A duplicate still counts in Duplicates above, but it appears in neither Added
                // nor Rejections.
                if (outcome.Duplicate)
                {
                    continue;
                }
                if (outcome.Succeeded)
                {
                    // A null latency cache makes each new summary carry a null
                    // LatencyMilliseconds, because the profile has not been measured yet.
                    response.Added.Add(ProfileSummaryMapper.ToContract(outcome.Profile, engine, null));
                }
                else
                {
                    // The rejection carries its code twice, as the enum's number and as its name,
                    // together with the line the outcome came from.
                    response.Rejections.Add(new ImportRejection
                    {
                        LineNumber = outcome.LineNumber,
                        Code = (int)outcome.Code,
                        CodeName = outcome.Code.ToString(),
                    });
                }
            }

            return RequestResult.Success(response);
        }
    }
}
