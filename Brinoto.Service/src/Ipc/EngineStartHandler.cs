using System;
using System.Threading;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Core.Profiles;
using Brinoto.Engines;
using Brinoto.Service.Engines;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Resolves a profile identifier against the SERVICE's own store and hands the resulting profile to the supervisor. Nothing
    /// here takes a client-supplied path as the thing to launch: a compromised GUI that could name its own executable
    /// would have this machine's authority.
    /// </summary>
    public sealed class EngineStartHandler : IRequestHandler
    {
        private readonly EngineSupervisor _supervisor;
        private readonly IProfileLookup _profiles;
        private readonly Action<bool> _recordPolicy;

        public EngineStartHandler(EngineSupervisor supervisor, IProfileLookup profiles, Action<bool> recordPolicy)
        {
            if (supervisor == null) throw new ArgumentNullException("supervisor");
            if (profiles == null) throw new ArgumentNullException("profiles");
            if (recordPolicy == null) throw new ArgumentNullException("recordPolicy");
            _supervisor = supervisor;
            _profiles = profiles;
            _recordPolicy = recordPolicy;
        }

        public string Method { get { return "engine.start"; } }

        public bool IsExpensive { get { return true; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            EngineStartRequest request = IpcJson.TryDeserialize<EngineStartRequest>(payloadJson);
            if (request == null || string.IsNullOrEmpty(request.ProfileId))
                return RequestResult.Failure(ErrorCode.CommandRejected, "The start request carries no profile identifier.");
            // Same 256-character limit as connection.connect.
            if (request.ProfileId.Length > 256)
                return RequestResult.Failure(ErrorCode.RequestTooLarge, "The profile identifier is too long.");

            Profile profile = _profiles.Find(request.ProfileId);
            if (profile == null)
                return RequestResult.Failure(ErrorCode.ProfileNotFound, "No stored profile has that identifier.");

            // Deprecated ciphers only when the request asks for them; otherwise SecureOnly.
            CompatibilityPolicy policy = request.AllowWeakCiphers ? CompatibilityPolicy.AllowWeakCiphers : CompatibilityPolicy.SecureOnly;

            // The recorded policy is what the engine-status window reads back, so it follows the choice the user made
            // on the way in — after the profile has resolved, so a request for an unknown profile records nothing.
            _recordPolicy.Invoke(request.AllowWeakCiphers);

            // No wait deadline here. The supervisor returns control only once the engine has reported a listening SOCKS
            // address or has terminated, which is bounded by its own startup timeout.
            EngineOperationResult result = _supervisor.Start(profile, policy, CancellationToken.None, null);

            // The failure carries only the supervisor's error, with no separate detail text.
            if (!result.Succeeded) return RequestResult.Failure(result.Error);
            return RequestResult.Success(EngineStatusMapper.ToContract(result.Status, request.AllowWeakCiphers));
        }
    }
}
