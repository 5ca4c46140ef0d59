using System;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// A status source that always reports a disconnected state, stamped with the time
    /// the source was created.
    /// </summary>
    public sealed class IdleStatusSource : IStatusSource
    {
        /// <summary>
        /// The timestamp is fixed when the source is built, so every status call returns the same
        /// ChangedAtUtc.
        /// </summary>
        private readonly DateTime _sinceUtc = DateTime.UtcNow;

        public StatusResponse GetStatus()
        {
            return new StatusResponse
            {
                State = ConnectionState.Disconnected,
                ActiveProfileId = null,
                LastErrorCode = 0,
                ChangedAtUtc = _sinceUtc
            };
        }
    }
}
