using Brinoto.Core.Network;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Reads the host's adapters and default routes as they are now, the network the tunnel rides
    /// on.
    /// </summary>
    public interface IUnderlayReader
    {
        /// <summary>A fresh snapshot on every call; nothing is cached between calls.</summary>
        NetworkUnderlay Read();
    }
}
