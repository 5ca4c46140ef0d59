/*
 * Disconnects through the shared connection manager and answers with the connection status it
 * leaves behind. The handler waits for the disconnect to finish before it replies, and it reports
 * failure only when the connection is not left disconnected.
 */
using System.Threading;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Service.Connection;

namespace Brinoto.Service.Ipc
{
    public sealed class ConnectionDisconnectHandler : IRequestHandler
    {
        private readonly ConnectionManager _connections;

        public ConnectionDisconnectHandler(ConnectionManager connections)
        {
            if (connections == null) throw new System.ArgumentNullException("connections");
            _connections = connections;
        }

        public string Method { get { return "connection.disconnect"; } }

        public bool IsExpensive { get { return false; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            // Waits synchronously for the asynchronous disconnect, with no cancellation, so the
            // reply reflects the finished result.
            ConnectionResult result = _connections.DisconnectAsync(CancellationToken.None).GetAwaiter().GetResult();

            // Both conditions must hold: a failure code with the phase already Disconnected is
            // still answered as success, carrying the mapped snapshot.
            if (result.FailureCode != ErrorCode.None && result.Phase != Brinoto.Core.Connection.ConnectionPhase.Disconnected)
                return RequestResult.Failure(result.FailureCode, result.Detail);

            return RequestResult.Success(ConnectionStatusMapper.ToContract(result.Snapshot, _connections.Reconnect, result.Detail));
        }
    }
}
