/*
 * Backs the add-profile form: the user pastes a link, Validate sends it to the service as
 * "profiles.preview" and shows the parsed fields, warnings and compatibility, and Save sends it as
 * "profiles.add". Completed is raised only after at least one profile was imported. Both commands
 * are enabled only while the link holds non-blank text. Editing or clearing the link drops the
 * preview, warnings, message and saved flag and re-raises the dependent properties, so the
 * displayed state matches the current text. Text coming from the service passes through
 * DisplayText sanitising or localised lookups with fallback keys before it is displayed.
 */
using System;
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
    /// Paste-and-go entry. Validation is a round trip to the service, and a profile reported as
    /// unsupported is flagged with a warning.
    /// </summary>
    public sealed class AddProfileViewModel : ObservableObject
    {
        private readonly IServiceChannel _channel;
        private readonly Loc _loc;
        private string _link;
        private ProfilePreview _preview;
        private bool _busy;
        private string _message = string.Empty;
        private NoticeSeverity _severity;
        /// <summary>
        /// Set after a successful import and cleared whenever the link changes; IsDirty reads it.
        /// </summary>
        private bool _saved;

        public AddProfileViewModel(IServiceChannel channel, Loc loc)
        {
            if (channel == null) throw new ArgumentNullException("channel");
            if (loc == null) throw new ArgumentNullException("loc");
            _channel = channel;
            _loc = loc;
            Warnings = new ObservableCollection<string>();
            Validate = new AsyncCommand(ValidateAsync, delegate { return HasLink; }, null);
            Save = new AsyncCommand(SaveAsync, delegate { return HasLink; }, null);
        }

        public event EventHandler Completed;

        public AsyncCommand Validate { get; private set; }

        public AsyncCommand Save { get; private set; }

        public ObservableCollection<string> Warnings { get; private set; }

        /// <summary>The pasted link. Editing it invalidates any earlier preview.</summary>
        public string Link
        {
            get { return _link; }
            set
            {
                // The reset runs only when Set reports a change, so assigning the same text keeps
                // the current preview and message.
                if (Set(ref _link, value, "Link"))
                {
                    _preview = null;
                    _saved = false;
                    Warnings.Clear();
                    SetMessage(string.Empty, NoticeSeverity.Information);
                    RaiseAll("HasLink", "HasPreview", "IsDirty");
                    Validate.RaiseCanExecuteChanged();
                    Save.RaiseCanExecuteChanged();
                }
            }
        }

        public bool HasLink
        {
            // Whitespace-only text counts as no link: "   " disables both commands.
            get { return !string.IsNullOrEmpty(_link) && _link.Trim().Length > 0; }
        }

        public bool IsDirty
        {
            get { return HasLink && !_saved; }
        }

        public bool IsBusy
        {
            get { return _busy; }
            private set { Set(ref _busy, value, "IsBusy"); }
        }

        /// <summary>
        /// Only an accepted preview counts here, although a rejected one still feeds the other
        /// Preview properties.
        /// </summary>
        public bool HasPreview { get { return _preview != null && _preview.Accepted; } }

        public string PreviewProtocol { get { return _preview == null ? string.Empty : Safe(_preview.Protocol); } }

        public string PreviewServer { get { return _preview == null ? string.Empty : Safe(_preview.Server); } }

        /// <summary>
        /// A port of 0 is shown as an empty string.
        /// </summary>
        public string PreviewPort { get { return _preview == null || _preview.Port == 0 ? string.Empty : _preview.Port.ToString(CultureInfo.InvariantCulture); } }

        public string PreviewTransport { get { return _preview == null ? string.Empty : Safe(_preview.Transport); } }

        public string PreviewSecurity { get { return _preview == null ? string.Empty : Safe(_preview.Security); } }

        public string PreviewName { get { return _preview == null ? string.Empty : DisplayText.SanitizeOr(_preview.SuggestedDisplayName, _loc.Get("Server_Unnamed")); } }

        public string PreviewCompatibility
        {
            get
            {
                if (_preview == null)
                {
                    return string.Empty;
                }
                // The compatibility-reason key is looked up with the compatibility value's key as
                // the fallback.
                return _loc.Get(TextKeys.Compatibility(_preview.CompatibilityReason),
                    TextKeys.Compatibility(_preview.Compatibility));
            }
        }

        public bool PreviewUnsupported
        {
            get { return _preview != null && _preview.Compatibility == ProfileCompatibility.Unsupported; }
        }

        /// <summary>The command's own feedback (validation or import outcome).</summary>
        public string Message
        {
            get { return _message; }
        }

        /// <summary>Severity of <see cref="Message"/>, so it can be drawn in the matching colour.</summary>
        public NoticeSeverity Severity
        {
            get { return _severity; }
        }

        public bool HasMessage
        {
            get { return _message.Length > 0; }
        }

        public void Clear()
        {
            // The field is written directly, so this method repeats the Link setter's reset inline
            // and also re-raises every preview property.
            _link = null;
            _preview = null;
            _saved = false;
            Warnings.Clear();
            SetMessage(string.Empty, NoticeSeverity.Information);
            RaiseAll("Link", "HasLink", "HasPreview", "IsDirty");
            RaisePreview();
            Validate.RaiseCanExecuteChanged();
            Save.RaiseCanExecuteChanged();
        }

        private async Task ValidateAsync()
        {
            IsBusy = true;
            try
            {
                ServiceCallResult<ProfilePreview> reply = await _channel.CallAsync<ProfilePreview>(
                    "profiles.preview", new ProfileLinkRequest { Link = _link }).ConfigureAwait(true);
                // A failed call leaves no preview and shows the localised error code as an error.
                if (!reply.Succeeded)
                {
                    _preview = null;
                    SetMessage(Word(reply.Error), NoticeSeverity.Error);
                    RaisePreview();
                    return;
                }
                _preview = reply.Value;
                Warnings.Clear();
                // Each warning name maps to a localised key, and names without text fall back to
                // ParseWarning_Unknown.
                foreach (string name in _preview.WarningNames)
                {
                    Warnings.Add(_loc.Get(TextKeys.Warning(name), "ParseWarning_Unknown"));
                }
                // Message order: a rejection error wins, then an unsupported-compatibility
                // warning, then the recognised confirmation.
                if (!_preview.Accepted)
                {
                    SetMessage(_loc.Get(TextKeys.Error(_preview.RejectionCodeName), "Error_Unexpected"),
                        NoticeSeverity.Error);
                }
                else if (_preview.Compatibility == ProfileCompatibility.Unsupported)
                {
                    SetMessage(PreviewCompatibility, NoticeSeverity.Warning);
                }
                else
                {
                    SetMessage(_loc.Get("AddProfile_Recognised"), NoticeSeverity.Information);
                }
                RaisePreview();
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task SaveAsync()
        {
            IsBusy = true;
            try
            {
                ServiceCallResult<ProfileImportResponse> reply = await _channel.CallAsync<ProfileImportResponse>(
                    "profiles.add", new ProfileLinkRequest { Link = _link }).ConfigureAwait(true);
                if (!reply.Succeeded)
                {
                    SetMessage(Word(reply.Error), NoticeSeverity.Error);
                    return;
                }
                ProfileImportResponse result = reply.Value;
                // When nothing was imported, the first rejection's code is shown if there is one,
                // otherwise a generic nothing-imported text, and Completed is not raised.
                if (result.Imported == 0)
                {
                    SetMessage(result.Rejections.Count > 0
                        ? _loc.Get(TextKeys.Error(result.Rejections[0].CodeName), "Error_Unexpected")
                        : _loc.Get("AddProfile_NothingImported"), NoticeSeverity.Error);
                    return;
                }
                _saved = true;
                Raise("IsDirty");
                // Example: Imported 2 and Rejected 1 give the partly-imported text as a Warning;
                // Imported 2 and Rejected 0 give the plain imported text as Information.
                SetMessage(result.Rejected == 0
                    ? _loc.Format("AddProfile_Imported", result.Imported)
                    : _loc.Format("AddProfile_ImportedPartly", result.Imported, result.Rejected),
                    result.Rejected == 0 ? NoticeSeverity.Information : NoticeSeverity.Warning);
                // Completed fires after _saved and the message are set, so a listener sees the
                // final state.
                EventHandler handler = Completed;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
            finally
            {
                // IsBusy is reset on every exit path, including the early returns and exceptions.
                IsBusy = false;
            }
        }

        private string Word(ErrorInfo error)
        {
            // A null error becomes a null code name instead of being dereferenced, and the lookup
            // falls back to Error_Unexpected.
            return _loc.Get(TextKeys.Error(error == null ? null : error.CodeName), "Error_Unexpected");
        }

        private static string Safe(string value)
        {
            return DisplayText.SanitizeOr(value, string.Empty);
        }

        private void SetMessage(string text, NoticeSeverity severity)
        {
            _message = text;
            _severity = severity;
            // Message, Severity and HasMessage always change together, so all three are raised at
            // once.
            RaiseAll("Message", "Severity", "HasMessage");
        }

        private void RaisePreview()
        {
            // Called after each change to _preview, so every bound preview field re-reads it.
            RaiseAll("HasPreview", "PreviewProtocol", "PreviewServer", "PreviewPort", "PreviewTransport",
                "PreviewSecurity", "PreviewName", "PreviewCompatibility", "PreviewUnsupported");
        }
    }
}
