/*
 * Decodes a name server preference request and checks its mode and transport numbers against the
 * core enums. It builds the preference through the core factory, stores it in the registry and
 * echoes back the stored value. Each step fails with its own code before the next one runs, so
 * nothing is stored unless all checks pass.
 */
using System;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Service.Dns;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Stores the name server preference after building it through <see cref="DnsPreference.TryCreate"/>, so the checks
    /// that make the value are the ones that accept it here.
    /// </summary>
    /// <remarks>
    /// The handler only stores the preference; it changes no adapter itself.
    /// </remarks>
    public sealed class DnsSetHandler : IRequestHandler
    {
        private readonly DnsPreferenceRegistry _preferences;

        public DnsSetHandler(DnsPreferenceRegistry preferences)
        {
            if (preferences == null) throw new ArgumentNullException("preferences");
            _preferences = preferences;
        }

        public string Method { get { return "dns.set"; } }

        public bool IsExpensive { get { return false; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            DnsPreferenceRequest request = IpcJson.TryDeserialize<DnsPreferenceRequest>(payloadJson);
            // An empty or undecodable payload is a command rejection, distinct from a refused
            // preference value.
            if (request == null) return RequestResult.Failure(ErrorCode.CommandRejected, "The name server preference payload did not decode.");

            DnsMode mode;
            // A mode number the core does not define is refused here, before the factory sees it.
            if (!DnsPreferenceMapper.TryFromContract(request.Mode, out mode))
                return RequestResult.Failure(ErrorCode.DnsPreferenceRejected, "The requested name server mode is not one this service defines.");

            DnsTransportMode transport;
            // The transport passes two checks in the mapper: the contract enum and the core
            // transport policy.
            if (!DnsPreferenceMapper.TryFromContract(request.Transport, out transport))
                return RequestResult.Failure(ErrorCode.DnsPreferenceRejected, "The requested name server transport is not one this service defines.");

            DnsPreference preference;
            // The manual flag and custom addresses are validated only by the factory. A non-None
            // rejection is appended to the reply by its enum name.
            DnsPreferenceRejection rejection = DnsPreference.TryCreate(request.ManualEnabled, mode, request.CustomPrimary, request.CustomSecondary, transport, out preference);
            if (rejection != DnsPreferenceRejection.None || preference == null)
                return RequestResult.Failure(ErrorCode.DnsPreferenceRejected, "The name server preference was refused: " + rejection);

            // A failed store is reported as unavailable service state, not as a bad preference.
            if (!_preferences.Update(preference)) return RequestResult.Failure(ErrorCode.ServiceStateUnavailable, "The name server preference could not be stored.");

            // Echoes the preference built here rather than re-reading the registry.
            return RequestResult.Success(DnsPreferenceMapper.ToContract(preference));
        }
    }
}
