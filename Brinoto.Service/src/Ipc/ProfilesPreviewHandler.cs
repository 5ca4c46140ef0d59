/*
 * Handles the preview request: it asks the registry to parse a link without storing anything,
 * picks one outcome to describe, and fills a ProfilePreview from it. An accepted preview carries
 * the protocol, endpoint, suggested name, compatibility and warnings, and a refused one carries a
 * code. Both cases are returned as Success, so the caller must read Accepted.
 */
using System;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Core.Profiles;
using Brinoto.Core.Profiles.Parsing;
using Brinoto.Engines;
using Brinoto.Service.Profiles;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Parses a pasted link and reports what it would import, without writing anything.
    /// </summary>
    /// <remarks>
    /// The dialog asks about a text every time the text changes, so a refusal comes back as a result rather than a
    /// fault: the fault channel is for requests that could not be handled at all.
    /// </remarks>
    public sealed class ProfilesPreviewHandler : IRequestHandler
    {
        private readonly ProfileRegistry _profiles;
        private readonly Func<IProxyEngine> _engine;

        public ProfilesPreviewHandler(ProfileRegistry profiles, Func<IProxyEngine> engine)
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
            get { return "profiles.preview"; }
        }

        public bool IsExpensive
        {
            get { return false; }
        }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            ProfileLinkRequest request = IpcJson.TryDeserialize<ProfileLinkRequest>(payloadJson);
            if (request == null || string.IsNullOrEmpty(request.Link))
            {
                return RequestResult.Failure(ErrorCode.MalformedPayload, "The preview request carries no link.");
            }

            ImportResult result = _profiles.Preview(request.Link);
            ProfilePreview preview = new ProfilePreview();

            // Selection rule: the first outcome that succeeded wins; failing that, the first
            // outcome of any kind is kept so its code explains the refusal. For example, outcomes
            // [failed A, succeeded B] give B, and [failed A, failed C] give A.
            ImportOutcome carried = null;
            foreach (ImportOutcome outcome in result.Outcomes)
            {
                if (outcome.Succeeded)
                {
                    carried = outcome;
                    break;
                }
                if (carried == null)
                {
                    carried = outcome;
                }
            }

            // An empty outcome list leaves carried as null, which is reported as
            // UnrecognisedLinkFormat.
            if (carried == null || !carried.Succeeded)
            {
                preview.Accepted = false;
                preview.RejectionCode = carried == null ? (int)ErrorCode.UnrecognisedLinkFormat : (int)carried.Code;
                preview.RejectionCodeName = (carried == null ? ErrorCode.UnrecognisedLinkFormat : carried.Code).ToString();
                return RequestResult.Success(preview);
            }

            Profile profile = carried.Profile;
            preview.Accepted = true;
            preview.Protocol = profile.Protocol.ToString();
            preview.Transport = profile.Transport.Kind.ToString();
            preview.Security = profile.Security.Kind.ToString();
            // Host and port go out as separate fields, so no bracketing like DescribeServer's is
            // applied here.
            preview.Server = profile.Endpoint.Host;
            preview.Port = profile.Endpoint.Port;
            preview.SuggestedDisplayName = InputGuard.SanitizeDisplayName(profile.DisplayName);

            // The delegate is called here, so a preview uses the engine current at this moment.
            // Evaluate judges against its fixed local inbound, and a null engine or an engine
            // configuration error gives Unknown.
            EngineCompatibilityResult verdict = ProfileSummaryMapper.Evaluate(profile, _engine());
            preview.Compatibility = ProfileSummaryMapper.Categorise(verdict);
            preview.CompatibilityReason = verdict == null ? null : verdict.Verdict.ToString();

            foreach (ParseWarning warning in carried.Warnings)
            {
                // None entries are dropped, so WarningNames holds only real warnings.
                if (warning != ParseWarning.None)
                {
                    preview.WarningNames.Add(warning.ToString());
                }
            }
            return RequestResult.Success(preview);
        }
    }
}
