/*
 * Handles the "connection.connect" request: it parses the payload, checks the profile identifier,
 * looks it up in the profile lookup, and then runs a connect under the SecureOnly policy. It waits
 * for the connect to finish before replying. Each failing step returns a failure with its own
 * error code. A successful connect is turned into a contract status report by
 * ConnectionStatusMapper.
 */
using System.Threading;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Engines;
using Brinoto.Service.Connection;
using Brinoto.Core.Profiles;

namespace Brinoto.Service.Ipc
{
    public sealed class ConnectionConnectHandler : IRequestHandler
    {
        private readonly ConnectionManager _connections;
        private readonly IProfileLookup _profiles;

        public ConnectionConnectHandler(ConnectionManager connections, IProfileLookup profiles)
        {
            if (connections == null) throw new System.ArgumentNullException("connections");
            if (profiles == null) throw new System.ArgumentNullException("profiles");
            _connections = connections;
            _profiles = profiles;
        }

        public string Method { get { return "connection.connect"; } }

        public bool IsExpensive { get { return true; } }

        /// <summary>
        /// Blocks the handler thread until the connect finishes, which is why IsExpensive is true.
        /// </summary>
        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            // A payload that yields no request, or a request without a ProfileId, is rejected as
            // CommandRejected before any length or lookup check.
            ConnectRequest request = IpcJson.TryDeserialize<ConnectRequest>(payloadJson);
            if (request == null || string.IsNullOrEmpty(request.ProfileId))
                return RequestResult.Failure(ErrorCode.CommandRejected, "The connect request carries no profile identifier.");
            // 256 characters is the limit, checked before the store lookup, so an oversized
            // identifier never reaches the store.
            if (request.ProfileId.Length > 256)
                return RequestResult.Failure(ErrorCode.RequestTooLarge, "The profile identifier is too long.");

            Profile profile = _profiles.Find(request.ProfileId);
            if (profile == null)
                return RequestResult.Failure(ErrorCode.ProfileNotFound, "No stored profile has that identifier.");

            // Waits synchronously with no cancellation. Unlike engine.start, this path never
            // allows weak ciphers.
            ConnectionResult result = _connections.ConnectAsync(profile, CompatibilityPolicy.SecureOnly, CancellationToken.None).GetAwaiter().GetResult();

            // A failed result whose code is None is reported as PropagationTimeout, so the reply
            // never carries a None code.
            if (!result.IsConnected)
                return RequestResult.Failure(result.FailureCode == ErrorCode.None ? ErrorCode.PropagationTimeout : result.FailureCode, result.Detail);

            // The manager's reconnect coordinator is passed in so the report includes the current
            // reconnect state.
            return RequestResult.Success(ConnectionStatusMapper.ToContract(result.Snapshot, _connections.Reconnect, result.Detail));
        }
    }
}
