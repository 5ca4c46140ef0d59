using System.Threading;
using System.Threading.Tasks;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Asks one resolver nominee one question through the running profile's relay.
    /// </summary>
    public interface IResolverProbe
    {
        /// <summary>
        /// The outcome of the exchange. A silent or unreachable nominee is an outcome, not an
        /// exception.
        /// </summary>
        Task<ResolverProbeResult> AskAsync(ResolverProbeRequest request, CancellationToken cancellationToken);
    }
}
