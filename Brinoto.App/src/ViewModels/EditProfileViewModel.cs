using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;
using Brinoto.App.Presentation;
using Brinoto.App.Services;
using Brinoto.Contracts.Messages;

namespace Brinoto.App.ViewModels
{
    /// <summary>
    /// View-model of <c>EditProfileDialog.xaml</c>.
    ///
    /// <para>
    /// This form is limited to the fields that can be edited without breaking
    /// the configuration: a profile's protocol can never be changed. The
    /// encryption method is picked from a list of the methods the service
    /// offers.
    /// </para>
    ///
    /// <para>
    /// The service treats the two credentials as three-way fields — set,
    /// delete or leave — so a profile's secret is
    /// <b>never</b> placed on an ordinary profile object. This view-model
    /// therefore never holds a stored secret either; it reports only whether one
    /// exists. Saving replaces a credential only when a new one was entered,
    /// and deletes it only when that was asked for.
    /// </para>
    ///
    /// <para>
    /// Loading and saving are calls, not reads: the service owns the
    /// configuration, so the writes go through it.
    /// </para>
    /// </summary>
    public sealed class EditProfileViewModel : ObservableObject
    {
        /// <summary>
        /// Carries the channel every call here uses and the text the
        /// messages below are written in. A form refuses to exist
        /// without either of them, rather than coming up blank.
        /// </summary>
        public EditProfileViewModel(IServiceChannel channel, Loc loc)
        {
            if (channel == null) throw new ArgumentNullException("channel");
            if (loc == null) throw new ArgumentNullException("loc");

            _channel = channel;
            _loc = loc;
            AvailableTransports = new ObservableCollection<string>();
            AvailableSecurity = new ObservableCollection<string>();
            AvailableCiphers = new ObservableCollection<string>();

            Save = new AsyncCommand(() => SaveAsync(false), () => CanSave);
            SaveAndConnect = new AsyncCommand(() => SaveAsync(true), () => CanSave);
        }

        /// <summary>
        /// Saves the edited profile.
        /// </summary>
        public AsyncCommand Save { get; private set; }

        /// <summary>
        /// Saves the edited profile and then asks for a connection to it.
        /// </summary>
        public AsyncCommand SaveAndConnect { get; private set; }

        /// <summary>
        /// Raised once the change has been applied by the service, carrying
        /// the identifier of the profile that was edited.
        /// </summary>
        public event EventHandler<string> Saved;

        /// <summary>
        /// Raised after <see cref="Saved"/> when the save was asked to connect
        /// as well — the owner runs the connect.
        /// </summary>
        public event EventHandler<string> ConnectRequested;

        /// <summary>
        /// Identifies the profile being edited. Never shown.
        /// </summary>
        public string ProfileId
        {
            // Empty rather than null before a profile is loaded, so a binding or a handler never
            // receives null.
            get { return _loaded == null ? string.Empty : _loaded.ProfileId ?? string.Empty; }
        }

        /// <summary>
        /// The entry's own label.
        /// </summary>
        public string DisplayName
        {
            get { return _displayName; }
            set { if (Set(ref _displayName, value)) Revalidate(); }
        }

        /// <summary>The host.</summary>
        public string Host
        {
            get { return _host; }
            set { if (Set(ref _host, value)) Revalidate(); }
        }

        /// <summary>The port. Kept as text while it is typed, so every intermediate state can be shown and corrected.</summary>
        public string Port
        {
            get { return _port; }
            set { if (Set(ref _port, value)) Revalidate(); }
        }

        /// <summary>
        /// The profile's protocol — read only. Changing it would change what
        /// the configuration is, which is a different profile entirely.
        /// </summary>
        public string Protocol
        {
            // "?" stands in when the stored protocol sanitizes to nothing, so the read-only field
            // is never blank for a loaded profile.
            get { return _loaded == null ? string.Empty : DisplayText.SanitizeOr(_loaded.Protocol, "?"); }
        }

        /// <summary>The wire transport the profile uses.</summary>
        public string Transport
        {
            get { return _transport; }
            set { if (Set(ref _transport, value)) Revalidate(); }
        }

        /// <summary>How the link is secured.</summary>
        public string Security
        {
            get { return _security; }
            set { if (Set(ref _security, value)) Revalidate(); }
        }

        /// <summary>Transports a client can actually use.</summary>
        public ObservableCollection<string> AvailableTransports { get; private set; }

        /// <summary>Security modes a client can use.</summary>
        public ObservableCollection<string> AvailableSecurity { get; private set; }

        /// <summary>
        /// Methods a client can negotiate — the choice is the method, not the
        /// secret, which is entered separately and never shown again.
        /// </summary>
        public ObservableCollection<string> AvailableCiphers { get; private set; }

        /// <summary>True when there is at least one transport to choose between.</summary>
        public bool CanChooseTransport { get { return AvailableTransports.Count > 0; } }

        /// <summary>True when there is at least one security mode to choose between.</summary>
        public bool CanChooseSecurity { get { return AvailableSecurity.Count > 0; } }

        /// <summary>True when the profile's protocol uses an encryption method.</summary>
        public bool CipherApplies { get { return _loaded != null && _loaded.CipherApplies; } }

        /// <summary>True when an encryption method applies and there is at least one to choose between.</summary>
        public bool CanChooseCipher { get { return CipherApplies && AvailableCiphers.Count > 0; } }

        /// <summary>
        /// Reports whether the encryption method is being changed to a
        /// different credential kind — in which case the password has to be
        /// entered this time.
        /// </summary>
        public bool ChangeNeedsANewCredential
        {
            get
            {
                if (_loaded == null || !CipherApplies) return false;
                return NeedsANewCredential(_loaded.EncryptionMethod, _encryptionMethod);
            }
        }

        /// <summary>Whether the chosen method is a different credential kind from the stored one — in which case a fresh credential must be entered.</summary>
        public static bool NeedsANewCredential(string from, string to)
        {
            // Null and surrounding spaces count as empty, so an unset method and a blank one
            // compare equal and ask for nothing.
            string a = (from ?? string.Empty).Trim();
            string b = (to ?? string.Empty).Trim();
            // Case alone is not a change: "AES-128-GCM" to "aes-128-gcm" keeps the stored
            // password.
            if (String.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return false;

            // Only a move into or out of the key-derivation family changes the
            // credential kind.
            return IsDerivedKeyMethod(a) != IsDerivedKeyMethod(b);
        }

        /// <summary>
        /// Whether a cipher name selects key derivation. Recognised by the
        /// family prefix the naming standard uses rather than an exact list, so
        /// a method the catalogue has not learned about yet is still treated
        /// correctly rather than as a plain cipher.
        /// </summary>
        public static bool IsDerivedKeyMethod(string method)
        {
            // Example: "2022-blake3-aes-128-gcm" is derived, "aes-128-gcm" is not; moving between
            // those two needs a new password, moving between two plain ciphers does not.
            return !string.IsNullOrEmpty(method)
                && method.Trim().StartsWith("2022-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The Server Name Indication / SNI TLS and Reality present — independent of the host the client dials.</summary>
        public string ServerName { get { return _serverName; } set { Set(ref _serverName, value); } }

        /// <summary>The Host a transport presents — e.g. the domain a WebSocket requests.</summary>
        public string TransportHost { get { return _transportHost; } set { Set(ref _transportHost, value); } }

        /// <summary>The transport path.</summary>
        public string Path { get { return _path; } set { Set(ref _path, value); } }

        /// <summary>The gRPC service name, where the profile's transport is gRPC.</summary>
        public string ServiceName { get { return _serviceName; } set { Set(ref _serviceName, value); } }

        /// <summary>The client fingerprint a handshake imitates.</summary>
        public string Fingerprint { get { return _fingerprint; } set { Set(ref _fingerprint, value); } }

        /// <summary>The Reality server's public key.</summary>
        public string RealityPublicKey { get { return _realityPublicKey; } set { Set(ref _realityPublicKey, value); } }

        /// <summary>The Reality short identifier, in hex.</summary>
        public string RealityShortId { get { return _realityShortId; } set { Set(ref _realityShortId, value); } }

        /// <summary>The encryption method. Empty for a protocol that negotiates none.</summary>
        public string EncryptionMethod
        {
            get { return _encryptionMethod; }
            set { if (Set(ref _encryptionMethod, value)) Revalidate(); }
        }

        /// <summary>The XTLS flow, where the protocol has one — "xtls-rprx-vision", or empty for none.</summary>
        public string Flow { get { return _flow; } set { Set(ref _flow, value); } }

        /// <summary>
        /// True when the service has a connection password for this profile.
        /// Its value is never sent to this view-model.
        /// </summary>
        public bool HasPassword { get { return _loaded != null && _loaded.HasPassword; } }

        /// <summary>
        /// True when the service has a connection identifier for this profile.
        /// Its value is never sent to this view-model.
        /// </summary>
        public bool HasUserId { get { return _loaded != null && _loaded.HasUserId; } }

        /// <summary>
        /// True when the existing password should be removed. Deletion is a
        /// separate action from replacement, so an empty box cannot be mistaken
        /// for one of the two.
        /// </summary>
        public bool ClearPassword
        {
            get { return _clearPassword; }
            set { Set(ref _clearPassword, value); }
        }

        /// <summary>
        /// True when the existing connection identifier should be removed — the
        /// same three-way choice as <see cref="ClearPassword"/>.
        /// </summary>
        public bool ClearUserId
        {
            get { return _clearUserId; }
            set { Set(ref _clearUserId, value); }
        }

        /// <summary>
        /// False (the default) shows the basic fields; true adds the rest.
        /// There is no separate advanced screen — this is one screen with less
        /// of it on.
        /// </summary>
        public bool IsAdvanced
        {
            get { return _advanced; }
            set { if (Set(ref _advanced, value)) Raise("IsBasic"); }
        }

        /// <summary>Mirror of <see cref="IsAdvanced"/>.</summary>
        public bool IsBasic { get { return !_advanced; } }

        /// <summary>
        /// True while the profile is being loaded or saved. Save and
        /// SaveAndConnect are held while it is set.
        /// </summary>
        public bool IsBusy
        {
            get { return _busy; }
            private set
            {
                if (Set(ref _busy, value))
                {
                    Raise("CanSave");
                    Save.RaiseCanExecuteChanged();
                    SaveAndConnect.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>The result of the last failed call, already words a person can read.</summary>
        public string Message { get { return _message; } }

        /// <summary>How seriously to read <see cref="Message"/> — the window colours by it.</summary>
        public NoticeSeverity Severity { get { return _severity; } }

        /// <summary>True when <see cref="Message"/> holds something to show.</summary>
        public bool HasMessage { get { return _message.Length > 0; } }

        /// <summary>
        /// True when the form can be saved: a host, a port in range, and — when
        /// the encryption method is being changed — a password to go with it.
        /// Read by the window to hold the Save button off.
        /// </summary>
        public bool CanSave
        {
            get
            {
                // Nothing can be saved before a load has succeeded or while a call is in flight,
                // which keeps a second update from starting over the first.
                if (_loaded == null || _busy) return false;
                if (!HostLooksUsable) return false;
                if (ParsedPort == null) return false;
                // Only the typed-password flag is consulted here, so the window must keep
                // HasTypedPassword in step with its PasswordBox or this rule cannot be met.
                if (ChangeNeedsANewCredential && !HasTypedPassword) return false;
                return true;
            }
        }

        /// <summary>
        /// Whether the entry form holds a password, as reported by the window.
        ///
        /// <para>
        /// Settable as well as gettable, so a test — or the window — can tell
        /// this view-model a password is present without ever putting one in
        /// here.
        /// </para>
        /// </summary>
        public bool HasTypedPassword
        {
            get { return _hasTypedPassword; }
            set { if (Set(ref _hasTypedPassword, value)) Revalidate(); }
        }

        /// <summary>The port, once the text is one a port can be — 1 through 65535, no sign, no separators.</summary>
        public int? ParsedPort
        {
            get
            {
                int port;
                // NumberStyles.None refuses a sign, spaces inside, thousands separators and hex,
                // so " 443 " passes after the trim but "+443", "4,43" and "0x1BB" do not.
                if (!int.TryParse((_port ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port)) return null;
                // Zero is refused as well as anything above 65535; text too large for an int has
                // already failed the parse.
                if (port < 1 || port > 65535) return null;
                return port;
            }
        }

        /// <summary>
        /// A host is usable when it is not blank, is at most 253 characters
        /// long and holds no space.
        /// </summary>
        private bool HostLooksUsable
        {
            get
            {
                // Only the ordinary space is checked; tabs and other whitespace inside the host
                // are not refused here.
                string host = (_host ?? string.Empty).Trim();
                // 253 is the longest name DNS allows in text form.
                return host.Length > 0
                    && host.Length <= 253
                    && host.IndexOf(' ') < 0;
            }
        }

        /// <summary>
        /// Loads the profile into the form. This is a call, not a read: the
        /// service owns the configuration, and the form is filled from its
        /// answer.
        /// </summary>
        public async Task<bool> LoadAsync(string profileId)
        {
            IsBusy = true;
            try
            {
                // ConfigureAwait(true) brings the rest of the method back to the UI thread, where
                // Apply changes bound collections and raises property changes.
                var result = await _channel.CallAsync<ProfileEditable>("profiles.describe", new ProfileIdRequest { ProfileId = profileId }).ConfigureAwait(true);
                if (!result.Succeeded)
                {
                    // On failure the form keeps whatever it held, and _loaded stays as it was, so
                    // CanSave is unchanged.
                    SetMessage(Word(result.Error), NoticeSeverity.Error);
                    return false;
                }

                Apply(result.Value);
                return true;
            }
            finally
            {
                // Cleared in finally so a thrown call cannot leave Save held off for good.
                IsBusy = false;
            }
        }

        /// <summary>
        /// The new password, set by the window from its PasswordBox. Leaving it
        /// empty keeps the existing password — unless <see cref="ClearPassword"/>
        /// asks otherwise — and changing the encryption method to a different
        /// credential kind makes it required.
        ///
        /// <para>
        /// The one secret this view-model <i>does</i> hold. Never returned, never
        /// logged, cleared once a save succeeds.
        /// </para>
        /// </summary>
        public string ReplacementPassword
        {
            get { return _replacementPassword; }
            // Revalidate runs on every assignment, even an unchanged one, because there is no Set
            // here to report a change.
            set { _replacementPassword = value; Revalidate(); }
        }

        /// <summary>
        /// The new connection identifier, entered here and bound by the
        /// window's TextBox. Empty keeps the stored one unless
        /// <see cref="ClearUserId"/> asks otherwise. Cleared by
        /// <see cref="Clear"/> once a save succeeds.
        /// </summary>
        public string ReplacementUserId { get; set; }

        /// <summary>
        /// Blanks the secret entry fields. The host, port and method stay as
        /// they are.
        /// </summary>
        public void Clear()
        {
            _replacementPassword = null;
            ReplacementUserId = null;
            // The field is written directly so Revalidate runs once below instead of twice.
            _hasTypedPassword = false;
            Revalidate();
        }

        private void Apply(ProfileEditable editable)
        {
            // _loaded is set first: the properties raised below read it for ProfileId, Protocol,
            // HasPassword and the cipher flags.
            _loaded = editable;

            // Fields are written through their backing stores, not the setters, so loading
            // triggers no per-field revalidation; a single RaiseAll follows instead.
            _displayName = DisplayText.SanitizeOr(editable.DisplayName, string.Empty);
            _host = DisplayText.SanitizeOr(editable.Host, string.Empty);
            _port = editable.Port.ToString(CultureInfo.InvariantCulture);
            _serverName = DisplayText.SanitizeOr(editable.ServerName, string.Empty);
            _transportHost = DisplayText.SanitizeOr(editable.TransportHost, string.Empty);
            _path = DisplayText.SanitizeOr(editable.Path, string.Empty);
            _serviceName = DisplayText.SanitizeOr(editable.ServiceName, string.Empty);
            _fingerprint = DisplayText.SanitizeOr(editable.Fingerprint, string.Empty);
            _realityPublicKey = DisplayText.SanitizeOr(editable.RealityPublicKey, string.Empty);
            _realityShortId = DisplayText.SanitizeOr(editable.RealityShortId, string.Empty);
            _encryptionMethod = DisplayText.SanitizeOr(editable.EncryptionMethod, string.Empty);
            _flow = DisplayText.SanitizeOr(editable.Flow, string.Empty);
            _transport = DisplayText.SanitizeOr(editable.Transport, string.Empty);
            _security = DisplayText.SanitizeOr(editable.Security, string.Empty);
            // A fresh load discards any pending delete choice, so it cannot carry over to a
            // different profile.
            _clearPassword = false;
            _clearUserId = false;

            // Offer runs after the stored values are set, because each list keeps the stored value
            // selectable.
            Offer(AvailableTransports, editable.AvailableTransports, _transport);
            Offer(AvailableSecurity, editable.AvailableSecurity, _security);
            Offer(AvailableCiphers, editable.AvailableCiphers, _encryptionMethod);

            RaiseAll(
                "ProfileId", "DisplayName", "Host", "Port", "Protocol", "Transport",
                "Security", "ServerName", "TransportHost", "Path", "ServiceName",
                "Fingerprint", "RealityPublicKey", "RealityShortId", "EncryptionMethod",
                "Flow", "HasPassword", "HasUserId", "ClearPassword", "ClearUserId",
                "CanSave", "CanChooseTransport", "CanChooseSecurity", "CanChooseCipher",
                "CipherApplies", "ChangeNeedsANewCredential");
            Save.RaiseCanExecuteChanged();
            SaveAndConnect.RaiseCanExecuteChanged();
        }

        private async Task SaveAsync(bool thenConnect)
        {
            // Only reachable by code that skips CanExecute; without a loaded profile there is no
            // identifier to update.
            if (_loaded == null) return;
            IsBusy = true;
            try
            {
                // The same call that failed to build a valid port still sends Port 0 through
                // GetValueOrDefault; CanSave is what holds the button off in that case.
                var result = await _channel.CallAsync<ProfileEditable>("profiles.update", BuildRequest()).ConfigureAwait(true);
                if (!result.Succeeded)
                {
                    SetMessage(Word(result.Error), NoticeSeverity.Error);
                    return;
                }

                // Prefers the identifier the service returns, falling back to the one loaded, then
                // to empty, so the events never carry null.
                string id = result.Value.ProfileId ?? _loaded.ProfileId ?? string.Empty;
                // The secrets are blanked before the events run, so a handler that closes or
                // reuses the form never sees them.
                Clear();

                var saved = Saved;
                // Saved is always raised before ConnectRequested, so the owner has the updated
                // profile before it connects.
                if (saved != null) saved(this, id);

                if (thenConnect)
                {
                    var connect = ConnectRequested;
                    if (connect != null) connect(this, id);
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The request the current fields describe — the fields and the
        /// secret decisions. Kept separate from the call so it can be tested
        /// without anything running.
        /// </summary>
        public ProfileUpdateRequest BuildRequest()
        {
            var request = new ProfileUpdateRequest
            {
                ProfileId = _loaded == null ? null : _loaded.ProfileId,
                DisplayName = (_displayName ?? string.Empty).Trim(),
                Host = (_host ?? string.Empty).Trim(),
                Port = ParsedPort.GetValueOrDefault(),
                Transport = Trimmed(_transport),
                Security = Trimmed(_security),
                ServerName = Trimmed(_serverName),
                TransportHost = Trimmed(_transportHost),
                Path = Trimmed(_path),
                ServiceName = Trimmed(_serviceName),
                Fingerprint = Trimmed(_fingerprint),
                RealityPublicKey = Trimmed(_realityPublicKey),
                RealityShortId = Trimmed(_realityShortId),
                EncryptionMethod = Trimmed(_encryptionMethod),
                Flow = Trimmed(_flow),
                PasswordAction = ActionFor(_clearPassword, ReplacementPassword),
            };

            // The password is sent only with Replace; Keep and Clear send null, so an entered
            // value is dropped when deletion is ticked.
            request.Password = request.PasswordAction == SecretAction.Replace ? ReplacementPassword : null;
            request.UserIdAction = ActionFor(_clearUserId, ReplacementUserId);
            request.UserId = request.UserIdAction == SecretAction.Replace ? ReplacementUserId : null;
            return request;
        }

        /// <summary>
        /// Three actions, and they are never inferred from an empty box: empty
        /// alone keeps whatever is stored, an entered value replaces it, and
        /// clearing is asked for — so a mistake cannot cost a connection
        /// identifier or a password. Public so the rule is testable without
        /// building a request.
        /// </summary>
        public static SecretAction ActionFor(bool clear, string replacement)
        {
            // Clear wins over an entered value: a ticked clear box with text in the field still
            // deletes.
            if (clear) return SecretAction.Clear;
            // Only null or empty means Keep; a value of spaces alone is a replacement and is sent
            // as typed.
            return string.IsNullOrEmpty(replacement) ? SecretAction.Keep : SecretAction.Replace;
        }

        private static string Trimmed(string value)
        {
            // Empty and blank both become null, so the request never distinguishes an untouched
            // field from one cleared to spaces.
            if (value == null) return null;
            string t = value.Trim();
            return t.Length == 0 ? null : t;
        }

        /// <summary>
        /// Fills a list of choices from what the service offered. A value already
        /// stored stays selectable even when the service did not list it, so
        /// nothing is quietly replaced.
        /// </summary>
        private static void Offer(ObservableCollection<string> target, IList<string> offered, string stored)
        {
            // Cleared first so a second load does not add the offered values again.
            target.Clear();
            bool found = false;
            foreach (string value in offered)
            {
                string clean = DisplayText.SanitizeOr(value, string.Empty);
                if (clean.Length == 0) continue;
                target.Add(clean);
                // The match ignores case, so "TLS" stored against "tls" offered does not add a
                // second entry.
                if (String.Equals(clean, stored, StringComparison.OrdinalIgnoreCase)) found = true;
            }
            // Nothing is inserted into an empty list, so CanChoose stays false when the service
            // offers none; the stored value goes first so it is the visible choice.
            if (!found && stored.Length > 0 && target.Count > 0) target.Insert(0, stored);
        }

        private void Revalidate()
        {
            RaiseAll("CanSave", "ChangeNeedsANewCredential");
            Save.RaiseCanExecuteChanged();
            SaveAndConnect.RaiseCanExecuteChanged();
        }

        private string Word(ErrorInfo error)
        {
            // Falls back to the generic unexpected-error text when there is no error or its code
            // has no wording.
            return _loc.Get(TextKeys.Error(error == null ? null : error.CodeName), "Error_Unexpected");
        }

        private void SetMessage(string text, NoticeSeverity severity)
        {
            _message = text ?? string.Empty;
            _severity = severity;
            RaiseAll("Message", "Severity", "HasMessage");
        }

        private readonly IServiceChannel _channel;
        private readonly Loc _loc;

        private ProfileEditable _loaded;
        private string _replacementPassword;
        private bool _hasTypedPassword;
        private bool _clearPassword;
        private bool _clearUserId;
        private bool _advanced;
        private string _displayName = string.Empty;
        private string _host = string.Empty;
        private string _port = string.Empty;
        private string _serverName = string.Empty;
        private string _transportHost = string.Empty;
        private string _path = string.Empty;
        private string _serviceName = string.Empty;
        private string _fingerprint = string.Empty;
        private string _realityPublicKey = string.Empty;
        private string _realityShortId = string.Empty;
        private string _encryptionMethod = string.Empty;
        private string _flow = string.Empty;
        private string _transport = string.Empty;
        private string _security = string.Empty;
        private bool _busy;
        private string _message = string.Empty;
        private NoticeSeverity _severity = NoticeSeverity.Error;
    }
}
