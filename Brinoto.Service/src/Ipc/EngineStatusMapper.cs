/*
 * Copies a supervisor status onto the engine status response sent to clients.
 */
using Brinoto.Contracts.Messages;
using Brinoto.Service.Engines;

namespace Brinoto.Service.Ipc
{
    internal static class EngineStatusMapper
    {
        internal static EngineStatusResponse ToContract(EngineStatus status, bool weakCipherPolicy)
        {
            // State travels as its enum name and LastError as its number. SocksAddress is the
            // loopback literal whenever a port is known and null otherwise.
            return new EngineStatusResponse
            {
                State = status.State.ToString(),
                EngineName = status.EngineName,
                EngineVersion = status.EngineVersion,
                SocksPort = status.SocksPort,
                SocksAddress = status.SocksPort.HasValue ? "127.0.0.1" : null,
                ProfileId = status.ProfileId,
                LastErrorCode = (int)status.LastError,
                LastErrorDetail = status.LastErrorDetail,
                RestartCount = status.RestartCount,
                UsingWeakCipherPolicy = weakCipherPolicy,
                ChangedAtUtc = status.ChangedAtUtc,
            };
        }
    }
}
