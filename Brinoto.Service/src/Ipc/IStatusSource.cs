using Brinoto.Contracts.Messages;

namespace Brinoto.Service.Ipc
{
    /// <summary>Supplies the current status for the shell.</summary>
    public interface IStatusSource
    {
        /// <summary>The current status.</summary>
        StatusResponse GetStatus();
    }
}
