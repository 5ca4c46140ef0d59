using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Measures how long it takes to reach a server.
    /// </summary>
    public interface ILatencyProbe
    {
        /// <summary>One attempt; a failed attempt is a failed sample, not an exception.</summary>
        Task<LatencySample> MeasureAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken);
    }
}
