using System;
using System.Collections.Generic;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;
using Brinoto.App.Services;
using Brinoto.Contracts.Messages;

namespace Brinoto.App.ViewModels
{
    /// <summary>
    /// Preferences shown in Settings. The list properties feed combo boxes and the typed
    /// properties read and write them, so a combo never has to parse its own text. A changed value is
    /// saved as soon as it is chosen; selecting the same value leaves the file untouched.
    /// </summary>
    public sealed class SettingsViewModel : ObservableObject
    {
        private readonly UiSettings _settings;
        private readonly IUiSettingsStore _store;
        private readonly Loc _loc;
        private readonly IStartupRegistration _startup;
        private readonly IUninstallDataPreference _uninstallData;
        private bool _deleteDataOnUninstall;

        public SettingsViewModel(
            UiSettings settings,
            IUiSettingsStore store,
            Loc loc,
            IServiceChannel channel,
            IStartupRegistration startup = null,
            IUninstallDataPreference uninstallData = null)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (store == null) throw new ArgumentNullException("store");
            if (loc == null) throw new ArgumentNullException("loc");
            // The channel is only handed to the DNS view, but it is still required.
            if (channel == null) throw new ArgumentNullException("channel");

            _settings = settings;
            _store = store;
            _loc = loc;
            // When no registration is passed in, the default implementations are used.
            _startup = startup ?? new StartupRegistration();
            _uninstallData = uninstallData ?? new UninstallDataPreference();
            // The starting value comes from the uninstall preference, not from UiSettings.
            _deleteDataOnUninstall = _uninstallData.IsEnabled();

            Dns = new DnsSettingsViewModel(channel, loc);

            Languages = new List<ChoiceViewModel>
            {
                new ChoiceViewModel("en-US", "Language_English", loc),
                new ChoiceViewModel("fa-IR", "Language_Persian", loc)
            };

            Themes = new List<ChoiceViewModel>
            {
                new ChoiceViewModel(ThemePreference.System, "Theme_System", loc),
                new ChoiceViewModel(ThemePreference.Light, "Theme_Light", loc),
                new ChoiceViewModel(ThemePreference.Dark, "Theme_Dark", loc)
            };

            CloseActions = new List<ChoiceViewModel>
            {
                new ChoiceViewModel(CloseAction.MinimizeToTray, "Close_ToTray", loc),
                new ChoiceViewModel(CloseAction.ExitInterface, "Close_Exit", loc)
            };

            TestTargets = new List<ChoiceViewModel>
            {
                new ChoiceViewModel(0, "TestTarget_Google", loc),
                new ChoiceViewModel(1, "TestTarget_Cloudflare", loc),
                new ChoiceViewModel(2, "TestTarget_Microsoft", loc),
                new ChoiceViewModel(3, "TestTarget_Apple", loc),
                new ChoiceViewModel(4, "TestTarget_GitHub", loc),
                new ChoiceViewModel(5, "TestTarget_Telegram", loc),
                new ChoiceViewModel(CustomTestTarget, "TestTarget_Custom", loc)
            };
        }

        /// <summary>
        /// This must equal the value given to the custom entry in TestTargets, since
        /// IsCustomTestTarget compares against it.
        /// </summary>
        private const int CustomTestTarget = 6;

        public IList<ChoiceViewModel> Languages { get; private set; }

        public IList<ChoiceViewModel> Themes { get; private set; }

        public IList<ChoiceViewModel> CloseActions { get; private set; }

        public DnsSettingsViewModel Dns { get; private set; }

        /// <summary>
        /// Raised after the chosen language has been applied and saved, so the visible text can be
        /// rebuilt.
        /// </summary>
        public event EventHandler LanguageChanged;

        /// <summary>Raised after the appearance has been saved.</summary>
        public event EventHandler ThemeChanged;

        public ChoiceViewModel Language
        {
            get { return Match(Languages, _settings.Language); }
            set
            {
                if (value == null) return;

                var code = (string)value.Value;
                // OrdinalIgnoreCase means a code that differs only in case is not saved again.
                if (string.Equals(code, _settings.Language, StringComparison.OrdinalIgnoreCase)) return;

                _settings.Language = code;

                // The language is applied before saving and before the event, so handlers read
                // text in the new language.
                _loc.Use(code);

                Persist();
                Raise("Language");

                var handler = LanguageChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        public ChoiceViewModel Theme
        {
            get { return Match(Themes, _settings.Theme); }
            set
            {
                if (value == null) return;

                var theme = (ThemePreference)value.Value;
                if (theme == _settings.Theme) return;

                _settings.Theme = theme;
                Persist();
                Raise("Theme");

                var handler = ThemeChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        public ChoiceViewModel OnClose
        {
            get { return Match(CloseActions, _settings.OnClose); }
            set
            {
                if (value == null) return;

                var action = (CloseAction)value.Value;
                if (action == _settings.OnClose) return;

                _settings.OnClose = action;
                Persist();
                Raise("OnClose");
            }
        }

        /// <summary>Whether the status is announced at all.</summary>
        public bool Notifications
        {
            get { return _settings.Notifications; }
            set
            {
                if (_settings.Notifications == value) return;

                _settings.Notifications = value;
                Persist();
                Raise("Notifications");
            }
        }

        /// <summary>Whether updates are checked for automatically.</summary>
        public bool AutomaticUpdateChecks
        {
            get { return _settings.AutomaticUpdateChecks; }
            set
            {
                if (_settings.AutomaticUpdateChecks == value) return;

                _settings.AutomaticUpdateChecks = value;
                Persist();
                Raise("AutomaticUpdateChecks");
            }
        }

        /// <summary>
        /// Registers the interface to open at sign-in. The stored value is what Windows accepted, not
        /// what was asked, so a machine the program cannot write to keeps the control honest.
        /// </summary>
        public bool LaunchAtStartup
        {
            get { return _settings.LaunchAtStartup; }
            set
            {
                if (_settings.LaunchAtStartup == value) return;

                bool reached = _startup.Set(value);
                // A failed registration stores off whichever way it was asked. For example,
                // turning it on where Windows refuses stores false.
                _settings.LaunchAtStartup = reached && value;
                Persist();
                Raise("LaunchAtStartup");
            }
        }

        /// <summary>
        /// Reads the registration back, in case a cleaner removed it: the control then shows the truth
        /// and the next change writes from there.
        /// </summary>
        public void SyncStartupFromWindows()
        {
            bool enabled = _startup.IsEnabled();
            // When Windows and the settings already agree, nothing is saved.
            if (enabled == _settings.LaunchAtStartup) return;

            _settings.LaunchAtStartup = enabled;
            Persist();
            Raise("LaunchAtStartup");
        }

        /// <summary>
        /// The uninstall cleanup mode, kept apart from the other settings. When the preference cannot be
        /// written the value falls back to off.
        /// </summary>
        public bool DeleteDataOnUninstall
        {
            get { return _deleteDataOnUninstall; }
            set
            {
                if (_deleteDataOnUninstall == value) return;

                bool reached = _uninstallData.Set(value);
                // This value is never written through Persist, because the uninstall preference
                // keeps it. A failed write leaves it off.
                _deleteDataOnUninstall = reached && value;
                Raise("DeleteDataOnUninstall");
            }
        }

        public IList<ChoiceViewModel> TestTargets { get; private set; }

        /// <summary>
        /// The destination offered for checking the connection.
        /// </summary>
        public ChoiceViewModel TestTarget
        {
            get { return Match(TestTargets, _settings.TestTarget); }
            set
            {
                // The type check lets the unboxing cast below run only on an int and ignores any
                // other value.
                if (value == null || !(value.Value is int)) return;

                var target = (int)value.Value;
                if (target == _settings.TestTarget) return;

                _settings.TestTarget = target;
                Persist();
                // IsCustomTestTarget is derived from TestTarget, so both are announced together.
                RaiseAll("TestTarget", "IsCustomTestTarget");
            }
        }

        /// <summary>True when the check uses the entry below rather than one of the bundled destinations.</summary>
        public bool IsCustomTestTarget
        {
            get { return _settings.TestTarget == CustomTestTarget; }
        }

        private string _unsavedCustomUrl;

        /// <summary>
        /// The address to check, trimmed. An address carrying a parameter, a fragment or credentials
        /// stays only in this view until it is cleaned, so a secret someone typed here is never kept in
        /// their settings.
        /// </summary>
        public string TestCustomUrl
        {
            // An address that is held back shadows the stored one, so the entry shows what was
            // typed.
            get { return _unsavedCustomUrl ?? _settings.TestCustomUrl; }
            set
            {
                var trimmed = value == null ? null : value.Trim();
                // The comparison is against the visible value, including a held address, so
                // retyping the same text raises nothing.
                if (string.Equals(trimmed, TestCustomUrl, StringComparison.Ordinal)) return;

                if (CanBeStored(trimmed))
                {
                    _unsavedCustomUrl = null;
                    _settings.TestCustomUrl = trimmed;
                    Persist();
                }
                else
                {
                    _unsavedCustomUrl = trimmed;
                }

                Raise("TestCustomUrl");
            }
        }

        internal static bool CanBeStored(string address)
        {
            // Null counts as storable, so clearing the entry writes null to the file and drops any
            // held address.
            return address == null
                || (address.IndexOf('?') < 0 && address.IndexOf('#') < 0 && address.IndexOf('@') < 0);
        }

        public ConnectionTestRequest CurrentTestRequest()
        {
            return new ConnectionTestRequest
            {
                Target = _settings.TestTarget,
                CustomUrl = IsCustomTestTarget ? TestCustomUrl : null
            };
        }

        /// <summary>
        /// Rebuilds the localized labels where they are shown.
        /// </summary>
        public void Relocalize()
        {
            foreach (var choice in Languages) choice.Relocalize();
            foreach (var choice in Themes) choice.Relocalize();
            foreach (var choice in CloseActions) choice.Relocalize();
            foreach (var choice in TestTargets) choice.Relocalize();
            Dns.Relocalize();
        }

        /// <summary>
        /// Every change writes the whole settings object.
        /// </summary>
        private void Persist()
        {
            _store.Save(_settings);
        }

        private static ChoiceViewModel Match(IList<ChoiceViewModel> choices, object value)
        {
            foreach (var choice in choices)
            {
                // Strings match ignoring case, as the Language setter does. Other values match
                // through object.Equals, so a boxed int and an enum with the same number do not
                // match.
                if (choice.Value is string && value is string)
                {
                    if (string.Equals((string)choice.Value, (string)value, StringComparison.OrdinalIgnoreCase)) return choice;
                    continue;
                }

                if (Equals(choice.Value, value)) return choice;
            }

            // An unknown stored value shows the first choice but is not written back. For example,
            // TestTarget 9 shows the first destination while the file keeps 9.
            return choices.Count > 0 ? choices[0] : null;
        }
    }
}
