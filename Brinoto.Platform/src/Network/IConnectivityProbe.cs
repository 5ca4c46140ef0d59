using System;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Core.Network;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Proves that traffic actually flows: TCP reach, a validated HTTPS fetch and name resolution.
    /// </summary>
    public interface IConnectivityProbe
    {
        /// <summary>Runs the policy's probes within its budget; the verdict is returned, never thrown.</summary>
        Task<ConnectivityVerdict> RunAsync(ConnectivityPolicy policy, CancellationToken cancellationToken);

        /// <summary>Whether something accepts connections on 127.0.0.1 at the port within the timeout.</summary>
        Task<bool> IsLocalPortOpenAsync(int port, TimeSpan timeout, CancellationToken cancellationToken);
    }
}
