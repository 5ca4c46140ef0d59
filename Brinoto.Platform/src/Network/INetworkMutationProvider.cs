using System.Threading;
using System.Threading.Tasks;
using Brinoto.Core.Network;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// The seam every host-network change goes through: observe a piece of state, put a desired
    /// value in place, or put a captured value back.
    /// </summary>
    /// <remarks>
    /// A provider must never report success for a change it did not make; one that cannot make a
    /// change refuses with a <see cref="NetworkMutationException"/> carrying the catalogue code.
    /// </remarks>
    public interface INetworkMutationProvider
    {
        /// <summary>Whether this provider can observe and change state of the given kind.</summary>
        bool Supports(NetworkStateKind kind);

        /// <summary>Reads the current value behind the key; absence and unreadability are values, not errors.</summary>
        Task<NetworkStateValue> ObserveAsync(NetworkStateKey key, CancellationToken cancellationToken);

        /// <summary>Makes the state behind the key equal to the desired value.</summary>
        Task ApplyAsync(NetworkStateKey key, NetworkStateValue desired, CancellationToken cancellationToken);

        /// <summary>Puts back the value that was observed before a change.</summary>
        Task RevertAsync(NetworkStateKey key, NetworkStateValue original, CancellationToken cancellationToken);
    }
}
