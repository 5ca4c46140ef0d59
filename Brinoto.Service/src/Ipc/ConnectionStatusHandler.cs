/*
 * Answers a status query by mapping the current connection manager's snapshot and reconnect state
 * onto the contract report.
 */
using System;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Service.Connection;

namespace Brinoto.Service.Ipc
{
    public sealed class ConnectionStatusHandler : IRequestHandler
    {
        private readonly Func<ConnectionManager> _connections;

        public ConnectionStatusHandler(Func<ConnectionManager> connections)
        {
            if (connections == null) throw new ArgumentNullException("connections");
            _connections = connections;
        }

        public string Method { get { return "connection.status"; } }

        public bool IsExpensive { get { return false; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            // The manager is fetched through the delegate on every request. When none exists yet,
            // a Disconnected snapshot is reported with no reconnect section.
            ConnectionManager manager = _connections.Invoke();
            return RequestResult.Success(manager == null
                ? ConnectionStatusMapper.ToContract(ConnectionSnapshot.Disconnected(), null, null)
                : ConnectionStatusMapper.ToContract(manager.Snapshot, manager.Reconnect, null));
        }
    }
}
