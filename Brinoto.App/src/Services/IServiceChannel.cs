using System;
using System.Threading.Tasks;

namespace Brinoto.App.Services
{
    /// <summary>
    /// The window's line to the service. Calls never throw for a failure the service or the pipe
    /// reports; they come back as a <see cref="ServiceCallResult{T}"/> with an error.
    /// </summary>
    public interface IServiceChannel
    {
        ServiceLinkState LinkState { get; }

        /// <summary>May be raised on any thread.</summary>
        event EventHandler LinkStateChanged;

        /// <summary>A pushed event; raised on the channel's reader thread.</summary>
        event EventHandler<ServiceEventArgs> ServiceEvent;

        /// <summary>Starts a connect attempt now instead of at the next scheduled one.</summary>
        void RetryNow();

        Task<ServiceCallResult<T>> CallAsync<T>(string method, object payload = null, TimeSpan? timeout = null)
            where T : class;
    }
}
