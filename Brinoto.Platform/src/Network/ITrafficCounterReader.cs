using Brinoto.Core.Network;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Reads an adapter's byte counters.
    /// </summary>
    public interface ITrafficCounterReader
    {
        /// <summary>The adapter's counters now, or null when the adapter cannot be found or read.</summary>
        TrafficCounters Read(NetworkInterfaceId adapter);
    }
}
