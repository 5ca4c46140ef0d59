using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Core.Connection;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Finds out whether a server can be reached at all, for telling a dead server from a broken
    /// tunnel.
    /// </summary>
    public interface IServerReachabilityProbe
    {
        Task<ServerProbeOutcome> ProbeAsync(IPAddress address, int port, TimeSpan timeout, CancellationToken cancellationToken);
    }
}
