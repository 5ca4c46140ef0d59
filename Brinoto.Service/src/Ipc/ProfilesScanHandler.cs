/*
 * Answers profiles.scan from the pasted text alone: the block is deserialized, PastedText.Scan
 * splits it into items, and each item is counted either as a configuration or as a subscription
 * candidate, whose text is also returned.
 */
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Core.Profiles.Parsing;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Reports what a pasted block contains before the user commits it, with no
    /// network access.
    /// </summary>
    public sealed class ProfilesScanHandler : IRequestHandler
    {
        public string Method { get { return "profiles.scan"; } }

        public bool IsExpensive { get { return false; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            ProfileLinkRequest request = IpcJson.TryDeserialize<ProfileLinkRequest>(payloadJson);
            // A null request, meaning the payload could not be read, is refused with
            // InvalidRequest before any scanning happens.
            if (request == null)
            {
                return RequestResult.Failure(ErrorCode.InvalidRequest, "The scan request carries no text.");
            }

            ProfileScanResponse response = new ProfileScanResponse();
            foreach (PastedItem item in PastedText.Scan(request.Link))
            {
                // Any kind other than Configuration counts as a subscription candidate. A block
                // with two configuration lines and one address yields Configurations 2 and
                // SubscriptionCandidates 1.
                if (item.Kind == PastedItemKind.Configuration)
                {
                    response.Configurations++;
                }
                else
                {
                    response.SubscriptionCandidates++;
                    // Echoed so the editor can offer them as addable links.
                    response.SubscriptionAddresses.Add(item.Text);
                }
            }
            return RequestResult.Success(response);
        }
    }
}
