/*
 * Handles the list request: it ignores the payload, reads the engine once, and maps each profile
 * the registry returns into a summary. Each summary carries a compatibility verdict and the cached
 * latency. The registry's UnreadableProfiles value is passed through beside the list.
 */
using System;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Profiles;
using Brinoto.Engines;
using Brinoto.Service.Profiles;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Returns the whole library, manual entries and subscription entries together.
    /// </summary>
    /// <remarks>
    /// An engine that cannot evaluate a profile leaves that entry's verdict empty rather than emptying the list.
    /// </remarks>
    public sealed class ProfilesListHandler : IRequestHandler
    {
        private readonly ProfileRegistry _profiles;
        private readonly Func<IProxyEngine> _engine;
        /// <summary>
        /// Holds the latency cache whose readings fill each summary's latency; the probe and remove
        /// handlers also write to such a cache.
        /// </summary>
        private readonly LatencyCache _latency;

        public ProfilesListHandler(ProfileRegistry profiles, Func<IProxyEngine> engine, LatencyCache latency)
        {
            if (profiles == null)
            {
                throw new ArgumentNullException("profiles");
            }
            if (engine == null)
            {
                throw new ArgumentNullException("engine");
            }
            if (latency == null)
            {
                throw new ArgumentNullException("latency");
            }

            _profiles = profiles;
            _engine = engine;
            _latency = latency;
        }

        public string Method
        {
            get { return "profiles.list"; }
        }

        public bool IsExpensive
        {
            get { return false; }
        }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            // The engine is read once, so every entry in one listing is judged against the same
            // engine. A null engine gives each entry Unknown compatibility without failing the
            // request.
            IProxyEngine engine = _engine();
            ProfileListResponse response = new ProfileListResponse();
            response.UnreadableProfiles = _profiles.UnreadableProfiles;
            // The response lists the profiles in the order All yields them.
            foreach (Profile profile in _profiles.All())
            {
                response.Profiles.Add(ProfileSummaryMapper.ToContract(profile, engine, _latency));
            }

            return RequestResult.Success(response);
        }
    }
}
