/*
 * Handles the update request: it validates the identifier and refuses a profile held by the live
 * connection. It then validates host and port, resolves the transport and security names, and
 * checks changed values against the engine's capabilities and the cipher rules. Only then is a new
 * profile rebuilt under the same identifier and stored. Every refusal returns before Store, so a
 * refused edit writes nothing. When the engine delegate yields null, capabilities stay null and
 * all engine-specific checks are skipped.
 */
using System;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Core.Profiles;
using Brinoto.Core.Profiles.Parsing;
using Brinoto.Core.Secrets;
using Brinoto.Engines;
using Brinoto.Service.Profiles;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Validates an edited profile and stores it over the old one.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An edit that cannot be expressed here is refused with a code naming what was rejected, and the stored record is
    /// left exactly as it was.
    /// </para>
    /// <para>
    /// The rebuilt record keeps the old record's identifier, so any place that named the record by reference stays
    /// valid.
    /// </para>
    /// </remarks>
    public sealed class ProfilesUpdateHandler : IRequestHandler
    {
        private readonly ProfileRegistry _profiles;
        /// <summary>
        /// Yields the identifier of the profile the current connection uses; it is compared to the
        /// stored identifier by exact ordinal match.
        /// </summary>
        private readonly Func<string> _activeProfileId;
        private readonly Func<IProxyEngine> _engine;

        public ProfilesUpdateHandler(ProfileRegistry profiles, Func<string> activeProfileId, Func<IProxyEngine> engine)
        {
            if (engine == null)
            {
                throw new ArgumentNullException("engine");
            }
            _engine = engine;
            if (profiles == null)
            {
                throw new ArgumentNullException("profiles");
            }
            if (activeProfileId == null)
            {
                throw new ArgumentNullException("activeProfileId");
            }
            _profiles = profiles;
            _activeProfileId = activeProfileId;
        }

        public string Method
        {
            get { return "profiles.update"; }
        }

        public bool IsExpensive
        {
            get { return false; }
        }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            ProfileUpdateRequest request = IpcJson.TryDeserialize<ProfileUpdateRequest>(payloadJson);
            if (request == null || string.IsNullOrEmpty(request.ProfileId))
            {
                return RequestResult.Failure(ErrorCode.MalformedPayload, "The request carries no profile identifier.");
            }
            if (request.ProfileId.Length > 256)
            {
                return RequestResult.Failure(ErrorCode.InvalidArgument, "The profile identifier is too long.");
            }

            Profile existing = _profiles.Find(request.ProfileId);
            if (existing == null)
            {
                return RequestResult.Failure(ErrorCode.ProfileNotFound, "No stored profile has that identifier.");
            }
            // An edit is refused whenever the delegate's identifier equals this profile's, even if
            // the edit changes nothing.
            if (string.Equals(_activeProfileId(), existing.Id, StringComparison.Ordinal))
            {
                return RequestResult.Failure(ErrorCode.ProfileInUse, "The profile is in use by the current connection.");
            }

            // Null becomes empty before trimming. 253 characters is the upper bound accepted for a
            // host name.
            string host = (request.Host ?? string.Empty).Trim();
            if (host.Length == 0 || host.Length > 253)
            {
                return RequestResult.Failure(ErrorCode.InvalidArgument, "The server address is missing or too long.");
            }
            if (!InputGuard.IsValidHost(host))
            {
                return RequestResult.Failure(ErrorCode.InvalidArgument, "The server address is not a host or an address.");
            }
            // Valid ports are 1 through 65535; 0 and negative values are refused.
            if (request.Port < 1 || request.Port > 65535)
            {
                return RequestResult.Failure(ErrorCode.InvalidArgument, "The port is outside the range a port can be.");
            }

            IProxyEngine engine = _engine();
            EngineCapabilities capabilities = engine == null ? null : engine.Capabilities;

            TransportKind transport;
            // An empty or whitespace name keeps the existing kind. A name outside the enum, or
            // "Unknown", is a malformed request rather than an unsupported one.
            if (!Resolve(request.Transport, existing.Transport.Kind, out transport))
            {
                return RequestResult.Failure(ErrorCode.InvalidArgument, "The transport is not one this product defines.");
            }
            SecurityKind security;
            if (!Resolve(request.Security, existing.Security.Kind, out security))
            {
                return RequestResult.Failure(ErrorCode.InvalidArgument, "The security layer is not one this product defines.");
            }

            if (capabilities != null)
            {
                // Only a changed kind is checked against the engine, so a profile whose current
                // kind the engine lacks can still be edited while keeping that kind.
                if (transport != existing.Transport.Kind && !capabilities.Supports(transport))
                {
                    return RequestResult.Failure(ErrorCode.UnsupportedByEngine, "The installed engine does not implement that transport.");
                }
                if (security != existing.Security.Kind && !capabilities.Supports(security))
                {
                    return RequestResult.Failure(ErrorCode.UnsupportedByEngine, "The installed engine does not implement that security layer.");
                }
            }

            // The cipher is cleaned the same way Rebuild cleans it, so the check and the stored
            // value agree.
            string cipher = Clean(request.EncryptionMethod);
            RequestResult refusal = CheckCipher(existing, request, cipher, capabilities);
            if (refusal != null)
            {
                return refusal;
            }

            Profile updated;
            try
            {
                // An ArgumentException raised while building the profile or its endpoint becomes
                // InvalidArgument rather than escaping the handler.
                updated = Rebuild(existing, request, host, transport, security);
            }
            catch (ArgumentException)
            {
                return RequestResult.Failure(ErrorCode.InvalidArgument, "The change did not produce a usable profile.");
            }

            _profiles.Store(updated);
            // The edited profile is returned with the same capabilities used to validate it, which
            // may be null.
            return RequestResult.Success(ProfileEditableMapper.ToContract(updated, capabilities));
        }

        /// <summary>
        /// Resolves a vocabulary name to a value the engine family defines, falling back to whatever the profile had.
        /// </summary>
        /// <remarks>
        /// Returns <see langword="false"/> when the name is none of the enumerators the vocabulary defines; that is a
        /// fault in the request, unlike a name the family simply does not implement, which the caller reports as
        /// unsupported.
        /// </remarks>
        internal static bool Resolve<TEnum>(string name, TEnum current, out TEnum resolved)
            where TEnum : struct
        {
            // resolved is set before any return, so a blank name, no match and "Unknown" all leave
            // it equal to current.
            resolved = current;
            string trimmed = (name ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return true;
            }

            // The match is case-insensitive after trimming, so " tcp " finds a member named "Tcp",
            // and the exact member name is parsed below.
            foreach (string candidate in Enum.GetNames(typeof(TEnum)))
            {
                if (!string.Equals(candidate, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // "Unknown" is refused as a target in any letter case even when the enum defines
                // it, so an edit cannot set a kind to Unknown.
                if (string.Equals(candidate, "Unknown", StringComparison.Ordinal))
                {
                    return false;
                }
                resolved = (TEnum)Enum.Parse(typeof(TEnum), candidate);
                return true;
            }
            return false;
        }

        private static RequestResult CheckCipher(Profile existing, ProfileUpdateRequest request, string cipher, EngineCapabilities capabilities)
        {
            // Protocols that NamesACipher rejects skip every cipher rule.
            if (!ProfileEditableMapper.NamesACipher(existing.Protocol))
            {
                return null;
            }
            string previous = existing.Credentials.EncryptionMethod;
            // The comparison ignores case, and null and empty count as equal, so "" against a
            // stored null is no change.
            bool changed = !string.Equals(cipher ?? string.Empty, previous ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            if (!changed)
            {
                return null;
            }
            // The method is classified only when an engine is known, the new cipher is non-empty
            // and the protocol is Shadowsocks. Clearing the cipher therefore skips classification.
            if (capabilities != null && !string.IsNullOrEmpty(cipher) && existing.Protocol == ProxyProtocol.Shadowsocks)
            {
                ShadowsocksMethodClass classification = capabilities.ShadowsocksMethods.Classify(cipher);
                if (classification == ShadowsocksMethodClass.Unsupported)
                {
                    return RequestResult.Failure(ErrorCode.UnsupportedByEngine, "The installed engine does not implement that encryption method.");
                }
                if (classification == ShadowsocksMethodClass.NoEncryption)
                {
                    return RequestResult.Failure(ErrorCode.InsecureShadowsocksMethod, "That encryption method does not encrypt.");
                }
            }
            // The catalog decides whether moving from the previous method to the new one needs a
            // new key. If not, the stored password remains valid.
            if (!ShadowsocksMethodCatalog.ChangingMethodNeedsANewCredential(previous, cipher))
            {
                return null;
            }

            // A new credential must be both a Replace action and non-empty. A Replace with an
            // empty password would keep the old secret in Apply, so it does not count as supplied.
            bool supplied = request.PasswordAction == SecretAction.Replace && !string.IsNullOrEmpty(request.Password);
            return supplied
                ? null
                : RequestResult.Failure(ErrorCode.ProfileCredentialMismatch, "That encryption method derives its key differently, so the stored credential no longer means anything for it.");
        }

        private static Profile Rebuild(Profile existing, ProfileUpdateRequest request, string host, TransportKind transport, SecurityKind security)
        {
            // The identifier and protocol always come from the existing record; an update cannot
            // change the protocol.
            Profile profile = new Profile(
                existing.Id,
                existing.Protocol,
                new ServerEndpoint(host, request.Port));

            profile.DisplayName = InputGuard.SanitizeDisplayName(request.DisplayName);
            profile.Origin = existing.Origin;
            profile.SubscriptionId = existing.SubscriptionId;

            // The fields the request carries replace the old ones, so an omitted field is cleared.
            // Header type, headers, SpiderX, ALPN and AlterId are not in the request and are
            // copied from the existing record.
            TransportSettings settings = new TransportSettings(transport);
            settings.Path = Clean(request.Path);
            settings.Host = Clean(request.TransportHost);
            settings.ServiceName = Clean(request.ServiceName);
            settings.HeaderType = existing.Transport.HeaderType;
            foreach (System.Collections.Generic.KeyValuePair<string, string> pair in existing.Transport.Headers)
            {
                settings.Headers[pair.Key] = pair.Value;
            }
            profile.Transport = settings;

            SecuritySettings secured = new SecuritySettings(security);
            secured.ServerName = Clean(request.ServerName);
            secured.ClientFingerprint = Clean(request.Fingerprint);
            secured.RealityPublicKey = Clean(request.RealityPublicKey);
            secured.RealityShortId = Clean(request.RealityShortId);
            secured.RealitySpiderX = existing.Security.RealitySpiderX;
            foreach (string alpn in existing.Security.AlpnProtocols)
            {
                secured.AlpnProtocols.Add(alpn);
            }
            profile.Security = secured;

            ProfileCredentials credentials = new ProfileCredentials();
            credentials.EncryptionMethod = Clean(request.EncryptionMethod);
            credentials.Flow = Clean(request.Flow);
            credentials.AlterId = existing.Credentials.AlterId;
            // Secrets follow their own action rules in Apply instead of the blank-means-clear rule
            // of Clean.
            credentials.Password = Apply(existing.Credentials.Password, request.PasswordAction, request.Password);
            credentials.UserId = Apply(existing.Credentials.UserId, request.UserIdAction, request.UserId);
            profile.Credentials = credentials;

            return profile;
        }

        private static Secret Apply(Secret current, SecretAction action, string replacement)
        {
            // Replace with an empty value keeps the current secret and Clear gives Secret.Empty.
            // Any other action keeps the current secret, so an omitted action changes nothing.
            switch (action)
            {
                case SecretAction.Replace:
                {
                    return string.IsNullOrEmpty(replacement) ? current : new Secret(replacement);
                }
                case SecretAction.Clear:
                {
                    return Secret.Empty;
                }
                default:
                {
                    return current;
                }
            }
        }

        private static string Clean(string value)
        {
            // Null, empty and whitespace-only values all become null. Otherwise the value is
            // trimmed and cut to 512 characters, so a 600-character path keeps its first 512.
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            string trimmed = value.Trim();
            return trimmed.Length <= 512 ? trimmed : trimmed.Substring(0, 512);
        }
    }
}
