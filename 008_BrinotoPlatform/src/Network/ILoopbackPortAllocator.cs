namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Chooses a loopback port for a local listener.
    /// </summary>
    public interface ILoopbackPortAllocator
    {
        /// <summary>A port free at the moment of asking; throws <see cref="PlatformQueryException"/> when none is.</summary>
        int Allocate();

        /// <summary>Whether 127.0.0.1 at the port could be bound now.</summary>
        bool IsAvailable(int port);
    }
}
