using Brinoto.Core.Errors;

namespace Brinoto.Service.Connection
{
    /// <summary>The outcome of a connect or disconnect request, with observed state attached.</summary>
    public sealed class ConnectionResult
    {
        internal ConnectionResult(ConnectionSnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        public ConnectionSnapshot Snapshot { get; private set; }

        /// <summary>Carried separately so a client can show what happened without re-deriving it.</summary>
        public string Detail { get; internal set; } = string.Empty;

        public Brinoto.Core.Connection.ConnectionPhase Phase { get { return Snapshot.Phase; } }
        public ErrorCode FailureCode { get { return Snapshot.Failure; } }
        /// <summary>
        /// Derived from the snapshot's usability, not only its phase.
        /// </summary>
        public bool IsConnected { get { return Snapshot.IsUsable; } }
    }
}
