using System;
using System.Threading;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Core.Profiles;
using Brinoto.Platform.Network;
using Brinoto.Service.Profiles;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Measures how long reaching a stored profile's server takes and records the result.
    /// </summary>
    /// <remarks>
    /// This is latency and nothing else: it proves the address answers at all, not that the proxy beyond it is
    /// configured correctly. A failed measurement is reported as unreachable rather than as a fault.
    /// </remarks>
    public sealed class ProfilesProbeHandler : IRequestHandler
    {
        /// <summary>
        /// The cost of one measurement: how long this handler is willing to hold a request open on a host that did not
        /// answer.
        /// </summary>
        public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5.0);

        private readonly IProfileLookup _profiles;
        private readonly ILatencyProbe _probe;
        private readonly LatencyCache _latency;

        public ProfilesProbeHandler(IProfileLookup profiles, ILatencyProbe probe, LatencyCache latency)
        {
            if (profiles == null)
            {
                throw new ArgumentNullException("profiles");
            }
            if (probe == null)
            {
                throw new ArgumentNullException("probe");
            }
            if (latency == null)
            {
                throw new ArgumentNullException("latency");
            }

            _profiles = profiles;
            _probe = probe;
            _latency = latency;
        }

        public string Method
        {
            get { return "profiles.probe"; }
        }

        public bool IsExpensive
        {
            get { return true; }
        }

        /// <summary>
        /// The profile in use can be measured as well; probing does not change the record, only the
        /// cached latency.
        /// </summary>
        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            ProfileIdRequest request = IpcJson.TryDeserialize<ProfileIdRequest>(payloadJson);
            if (request == null || string.IsNullOrEmpty(request.ProfileId))
            {
                return RequestResult.Failure(ErrorCode.MalformedPayload, "The request carries no profile identifier.");
            }
            if (request.ProfileId.Length > 256)
            {
                return RequestResult.Failure(ErrorCode.InvalidArgument, "The profile identifier is too long.");
            }

            Profile profile = _profiles.Find(request.ProfileId);
            if (profile == null)
            {
                return RequestResult.Failure(ErrorCode.ProfileNotFound, "No stored profile has that identifier.");
            }

            // Awaited synchronously; the measurement is bounded by ProbeTimeout, so an unreachable host reports
            // unreachable rather than holding the request open.
            LatencySample sample = _probe
                .MeasureAsync(profile.Endpoint.Host, profile.Endpoint.Port, ProbeTimeout, CancellationToken.None)
                .GetAwaiter()
                .GetResult();

            // The round trip is rounded to whole milliseconds, so 42.6 becomes 43. A failed probe
            // records null, which overwrites any earlier measurement.
            double? milliseconds = sample.Succeeded ? (double?)Math.Round(sample.RoundTrip.TotalMilliseconds, 0) : null;
            _latency.Record(profile.Id, milliseconds);

            return RequestResult.Success(new LatencyResponse
            {
                ProfileId = profile.Id,
                Milliseconds = milliseconds,
                Reachable = sample.Succeeded,
                MeasuredAtUtc = DateTime.UtcNow,
            });
        }
    }
}
