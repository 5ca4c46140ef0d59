namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Chooses a loopback port for a local listener.
    /// </summary>
    public interface ILoopbackPortAllocator
    {
        /// <summary>A port free at the moment of asking; throws <see cref="PlatformQueryException"/> when none is.</summary>
        int Allocate();
    }
}
