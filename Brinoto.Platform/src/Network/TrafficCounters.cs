using System;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// One reading of the running profile's traffic.
    /// </summary>
    public sealed class TrafficCounters
    {
        public TrafficCounters(long sent, long received, DateTime readAtUtc)
        {
            BytesSent = sent;
            BytesReceived = received;
            ReadAtUtc = readAtUtc;
        }

        public long BytesSent { get; private set; }

        public long BytesReceived { get; private set; }

        public DateTime ReadAtUtc { get; private set; }

        /// <summary>
        /// What was carried since an earlier reading. A reading that falls
        /// behind the earlier one — which happens when the interface's counters
        /// restart — counts as nothing rather than as negative carriage.
        /// </summary>
        public TrafficCounters Since(TrafficCounters earlier)
        {
            if (earlier == null)
            {
                // With no earlier reading there is nothing to subtract, so this instance itself is
                // the whole amount.
                return this;
            }
            return new TrafficCounters(
                Math.Max(0L, BytesSent - earlier.BytesSent),
                Math.Max(0L, BytesReceived - earlier.BytesReceived),
                ReadAtUtc);
        }
    }
}
