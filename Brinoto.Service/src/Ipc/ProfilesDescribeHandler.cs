using System;
using Brinoto.Core.Errors;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Profiles;
using Brinoto.Core.Profiles.Parsing;
using Brinoto.Engines;
using Brinoto.Service.Profiles;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Hands the client what the editor needs to pre-fill itself with.
    /// </summary>
    ///
    /// <remarks>
    /// Read-only, and a single request/response rather than one call per field.
    /// </remarks>
    public sealed class ProfilesDescribeHandler : IRequestHandler
    {
        private readonly ProfileRegistry _profiles;
        private readonly Func<IProxyEngine> _engine;

        public ProfilesDescribeHandler(ProfileRegistry profiles, Func<IProxyEngine> engine)
        {
            if (profiles == null) { throw new ArgumentNullException("profiles"); }
            if (engine == null) { throw new ArgumentNullException("engine"); }
            _profiles = profiles;
            _engine = engine;
        }

        /// <inheritdoc />
        public string Method
        {
            get { return "profiles.describe"; }
        }

        /// <inheritdoc />
        public bool IsExpensive
        {
            get { return false; }
        }

        /// <inheritdoc />
        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            var request = IpcJson.TryDeserialize<ProfileIdRequest>(payloadJson);
            // TryDeserialize gives null on bad JSON, so a malformed body and an empty identifier
            // get the same error.
            if (request == null || string.IsNullOrEmpty(request.ProfileId))
            {
                return RequestResult.Failure(
                    ErrorCode.IpcMalformedRequest, "The request carries no profile identifier.");
            }
            // The length is capped before the lookup, so an oversized identifier never reaches the
            // registry.
            if (request.ProfileId.Length > 256)
            {
                return RequestResult.Failure(ErrorCode.IpcRequestTooLarge, "The profile identifier is too long.");
            }

            var profile = _profiles.Find(request.ProfileId);
            if (profile == null)
            {
                return RequestResult.Failure(
                    ErrorCode.ProfileNotFound, "No stored profile has that identifier.");
            }

            var engine = _engine();
            // With no engine, the editable profile is still returned, but its lists of available
            // options stay empty.
            return RequestResult.Success(ProfileEditableMapper.ToContract(profile, engine == null ? null : engine.Capabilities));
        }
    }

    /// <summary>
    /// Maps a stored profile back onto its wire form, which is the shape the editor is pre-filled
    /// from — so editing starts from what is saved rather than from something retyped by hand.
    /// </summary>
    internal static class ProfileEditableMapper
    {
        internal static ProfileEditable ToContract(Profile profile, EngineCapabilities capabilities = null)
        {
            var editable = new ProfileEditable
            {
                ProfileId = profile.Id,
                DisplayName = InputGuard.SanitizeDisplayName(profile.DisplayName),
                Host = profile.Endpoint.Host,
                Port = profile.Endpoint.Port,
                Protocol = profile.Protocol.ToString(),
                Transport = profile.Transport.Kind.ToString(),
                Security = profile.Security.Kind.ToString(),
                ServerName = profile.Security.ServerName,
                TransportHost = profile.Transport.Host,
                Path = profile.Transport.Path,
                ServiceName = profile.Transport.ServiceName,
                Fingerprint = profile.Security.ClientFingerprint,
                RealityPublicKey = profile.Security.RealityPublicKey,
                RealityShortId = profile.Security.RealityShortId,
                EncryptionMethod = profile.Credentials.EncryptionMethod,
                Flow = profile.Credentials.Flow,
                Origin = profile.Origin.ToString(),
                SubscriptionId = profile.SubscriptionId,

                // A credential is never echoed; only whether one is held, so the editor knows to
                // tell the user it is still there rather than presenting a blank box as if it had
                // been lost.
                HasPassword = !profile.Credentials.Password.IsEmpty,
                HasUserId = !profile.Credentials.UserId.IsEmpty,

                // Whether the editor should offer a cipher at all for the chosen protocol.
                CipherApplies = NamesACipher(profile.Protocol),

                // Whether the chosen encryption method needs a derived key.
                CipherKeyingIsDerived = ShadowsocksMethodCatalog.RequiresDerivedKey(profile.Credentials.EncryptionMethod)
            };

            Describe(editable, capabilities);
            return editable;
        }

        private static void Describe(ProfileEditable editable, EngineCapabilities capabilities)
        {
            // Without capabilities the available-option lists are left as the contract creates
            // them.
            if (capabilities == null) { return; }

            foreach (var kind in capabilities.Transports)
            {
                // Unknown is skipped so the editor never offers a value it cannot save.
                if (kind == TransportKind.Unknown) { continue; }
                editable.AvailableTransports.Add(kind.ToString());
            }

            foreach (var kind in capabilities.SecurityKinds)
            {
                if (kind == SecurityKind.Unknown) { continue; }
                editable.AvailableSecurity.Add(kind.ToString());
            }

            // Ciphers are listed only for Shadowsocks protocols; for others the cipher list stays
            // empty.
            if (!editable.CipherApplies) { return; }

            // Only the catalogue's secure methods are offered, so a stored method missing from
            // this list can still show in EncryptionMethod.
            foreach (var cipher in capabilities.ShadowsocksMethods.SecureMethods())
            {
                editable.AvailableCiphers.Add(cipher);
            }
        }

        internal static bool NamesACipher(ProxyProtocol protocol)
        {
            return protocol == ProxyProtocol.Shadowsocks || protocol == ProxyProtocol.Shadowsocks2022;
        }
    }
}
