using System;
using System.Net.NetworkInformation;
using Brinoto.Core.Network;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Reads the running profile's traffic counters from Windows, by finding
    /// the adapter whose identifier matches the one it was given.
    /// </summary>
    public sealed class WindowsTrafficCounterReader : ITrafficCounterReader
    {
        public TrafficCounters Read(NetworkInterfaceId adapter)
        {
            if (adapter == null || !adapter.HasGuid)
            {
                return null;
            }
            try
            {
                // Compared case-insensitively because adapter identifiers can differ only in
                // letter case.
                foreach (var candidate in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (!string.Equals(candidate.Id, adapter.Guid, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var statistics = candidate.GetIPStatistics();
                    // Counters belong to the adapter as a whole, all address families combined.
                    return new TrafficCounters(statistics.BytesSent, statistics.BytesReceived, DateTime.UtcNow);
                }
            }
            // The adapter can vanish between being found and being read. That is
            // ordinary, and it must not take the whole reading out.
            catch (NetworkInformationException) { return null; }
            catch (PlatformNotSupportedException) { return null; }
            // No adapter carries that identifier any more; the caller gets null just as if reading
            // it had failed.
            return null;
        }
    }
}
