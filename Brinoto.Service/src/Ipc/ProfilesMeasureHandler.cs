using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Profiles;
using Brinoto.Platform.Network;
using Brinoto.Service.Profiles;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Measures the stored servers with bounded concurrency, so a click can never
    /// fan out into hundreds of simultaneous sockets and starve both the thread
    /// pool and the servers being probed.
    /// </summary>
    /// <remarks>
    /// Each server has a 3 s connect timeout; measuring up to 1000 one after another
    /// would keep this synchronous request open for nearly an hour. At most six probes
    /// are in flight, the whole sweep has a fixed budget, and every probe respects the
    /// cancellation so an expired budget abandons the sweep.
    /// </remarks>
    public sealed class ProfilesMeasureHandler : IRequestHandler
    {
        private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan TotalBudget = TimeSpan.FromSeconds(30);
        private const int Concurrency = 6;

        private readonly ProfileRegistry _profiles;
        private readonly ILatencyProbe _probe;
        private readonly LatencyCache _latency;

        public ProfilesMeasureHandler(ProfileRegistry profiles, ILatencyProbe probe, LatencyCache latency)
        {
            if (profiles == null) throw new ArgumentNullException("profiles");
            if (probe == null) throw new ArgumentNullException("probe");
            if (latency == null) throw new ArgumentNullException("latency");
            _profiles = profiles;
            _probe = probe;
            _latency = latency;
        }

        public string Method { get { return "profiles.measure"; } }

        /// <summary>Probing every stored server is the most network-heavy read in the product.</summary>
        public bool IsExpensive { get { return true; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            IList<Profile> all = _profiles.All();
            MeasureAllResponse response = new MeasureAllResponse();
            response.Considered = all.Count;
            if (all.Count == 0)
            {
                return RequestResult.Success(response);
            }

            // Slots are indexed by position in the list, so results keep the registry order no
            // matter which probe finishes first.
            LatencyResponse[] measured = new LatencyResponse[all.Count];
            // The budget starts counting before any probe is queued, so with six slots and a 3 s
            // timeout at most about sixty servers can finish before the 30 s cut.
            using (CancellationTokenSource deadline = new CancellationTokenSource(TotalBudget))
            using (SemaphoreSlim slots = new SemaphoreSlim(Concurrency, Concurrency))
            {
                List<Task> tasks = new List<Task>(all.Count);
                for (int i = 0; i < all.Count; i++)
                {
                    int index = i;
                    Profile profile = all[i];
                    // Every task is created up front; each one parks on the semaphore until a slot
                    // frees, so only six ever reach the probe at once.
                    tasks.Add(MeasureOneAsync(profile, index, measured, slots, deadline.Token));
                }
                try
                {
                    // Blocking here is what makes the request synchronous; the tasks use
                    // ConfigureAwait(false) so they do not need this thread to continue.
                    Task.WhenAll(tasks).GetAwaiter().GetResult();
                }
                catch (Exception)
                {
                    // A cancelled sweep still reports whatever was measured; abandoning
                    // the whole response would throw away results that are already valid.
                }
            }

            // A null slot means the probe was never run, hit the budget, or threw; an unreachable
            // server still fills its slot with Reachable false.
            for (int i = 0; i < measured.Length; i++)
            {
                if (measured[i] == null)
                {
                    response.Unmeasured++;
                }
                else
                {
                    response.Results.Add(measured[i]);
                }
            }
            return RequestResult.Success(response);
        }

        private async Task MeasureOneAsync(
            Profile profile, int index, LatencyResponse[] measured, SemaphoreSlim slots, CancellationToken cancellationToken)
        {
            try
            {
                // Waiting with the token lets queued probes leave as soon as the budget expires
                // instead of taking a slot they cannot use.
                await slots.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Returning here skips the finally below, which matters because no slot was taken
                // and releasing one would raise the count above six.
                return;
            }
            try
            {
                // The budget can expire while this task waits for its slot, so it is checked again
                // before any socket is opened.
                if (cancellationToken.IsCancellationRequested) return;

                LatencySample sample = await _probe
                    .MeasureAsync(profile.Endpoint.Host, profile.Endpoint.Port, ProbeTimeout, cancellationToken)
                    .ConfigureAwait(false);
                // A failed probe records null rather than a time, so the cache and the response
                // never show a false latency for it.
                double? milliseconds = sample.Succeeded
                    ? (double?)Math.Round(sample.RoundTrip.TotalMilliseconds, 0)
                    : null;
                _latency.Record(profile.Id, milliseconds);
                measured[index] = new LatencyResponse
                {
                    ProfileId = profile.Id,
                    Milliseconds = milliseconds,
                    Reachable = sample.Succeeded,
                    MeasuredAtUtc = DateTime.UtcNow
                };
            }
            catch (Exception)
            {
                // One unavailable probe must not void the rest of the sweep.
            }
            finally
            {
                // Released on every path after a successful wait, including exceptions and the
                // early return, so a failed probe never loses a slot.
                slots.Release();
            }
        }
    }
}
