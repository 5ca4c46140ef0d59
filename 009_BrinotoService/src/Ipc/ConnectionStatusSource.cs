using System;
using Brinoto.Contracts.Messages;
using Brinoto.Service.Connection;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// A status source that reads the connection manager, taken through a factory each call; while
    /// the host has none, it answers as <see cref="IdleStatusSource"/> does.
    /// </summary>
    public sealed class ConnectionStatusSource : IStatusSource
    {
        private readonly Func<ConnectionManager> _connections;
        private readonly IdleStatusSource _idle = new IdleStatusSource();

        public ConnectionStatusSource(Func<ConnectionManager> connections)
        {
            if (connections == null) throw new ArgumentNullException("connections");
            _connections = connections;
        }

        /// <summary>
        /// The state changed when the run connected, else when the last request started, else
        /// when the service did.
        /// </summary>
        public StatusResponse GetStatus()
        {
            ConnectionManager manager = _connections.Invoke();
            StatusResponse status = _idle.GetStatus();
            if (manager == null)
            {
                return status;
            }
            ConnectionSnapshot snapshot = manager.Snapshot;
            status.State = ConnectionStatusMapper.ToState(snapshot.Phase);
            status.ActiveProfileId = snapshot.ProfileId;
            status.LastErrorCode = (int)snapshot.Failure;
            status.ChangedAtUtc = snapshot.ConnectedSinceUtc ?? manager.RequestStartedUtc ?? status.ChangedAtUtc;
            return status;
        }
    }
}
