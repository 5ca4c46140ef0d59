using Brinoto.Core.Errors;
using Brinoto.Core.Network;

namespace Brinoto.Service.Connection
{
    /// <summary>
    /// A point-in-time view of the tunnel process and the interface it found.
    ///
    /// Immutable, so subscribers receive a snapshot and a late reader can never observe a
    /// torn update.
    /// </summary>
    public sealed class TunnelStatus
    {
        /// <summary>
        /// All values are fixed here; a change in state is a new instance rather than a mutation.
        /// </summary>
        public TunnelStatus(TunnelState state, NetworkInterfaceId interfaceId,
            int? processId, ErrorCode lastError, string detail)
        {
            State = state;
            InterfaceId = interfaceId;
            ProcessId = processId;
            LastError = lastError;
            Detail = detail;
        }

        public TunnelState State { get; private set; }

        /// <summary>
        /// The interface the engine created, null until it has been found.
        /// </summary>
        public NetworkInterfaceId InterfaceId { get; private set; }

        public int? ProcessId { get; private set; }

        /// <summary>
        /// The most recent failure.
        /// </summary>
        public ErrorCode LastError { get; private set; }

        /// <summary>
        /// Non-sensitive detail for the connection log.
        /// </summary>
        public string Detail { get; private set; }

        public bool IsReady
        {
            // Ready alone is not enough: a tunnel counts as ready only once its interface has also
            // been found.
            get { return State == TunnelState.Ready && InterfaceId != null; }
        }
    }
}
