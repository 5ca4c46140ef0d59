using System;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Reports server time in UTC, which the client therefore projects into its own zone; the service never
    /// guesses the user's zone.
    /// </summary>
    public sealed class PingHandler : IRequestHandler
    {
        public string Method
        {
            get { return "ping"; }
        }

        public bool IsExpensive
        {
            get { return false; }
        }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            string nonce = null;
            // An empty payload is a plain ping with a null nonce; only a payload that does not
            // decode is refused.
            if (!string.IsNullOrEmpty(payloadJson))
            {
                PingRequest request = IpcJson.TryDeserialize<PingRequest>(payloadJson);
                if (request == null) return RequestResult.Failure(ErrorCode.RequestTooLarge, "The ping payload did not decode.");
                nonce = request.Nonce;
            }

            // The nonce is echoed unchanged, so the client can match the reply to its ping.
            return RequestResult.Success(new PingResponse { Nonce = nonce, ServerUtc = DateTime.UtcNow });
        }
    }
}
