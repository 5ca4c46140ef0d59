using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;
using Brinoto.App.Presentation;
using Brinoto.App.Services;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;

namespace Brinoto.App.ViewModels
{
    /// <summary>
    /// The choice of nameservers, bound to what the service reports rather than invented here: the
    /// list of modes, the presets behind them, what is in force, what is saved, and whether a
    /// connection is under way to adopt a change.
    /// </summary>
    public sealed class DnsSettingsViewModel : ObservableObject
    {
        private readonly IServiceChannel _channel;
        private readonly Loc _loc;
        private readonly ObservableCollection<DnsTransportViewModel> _transports =
            new ObservableCollection<DnsTransportViewModel>();
        private readonly ObservableCollection<DnsModeViewModel> _modes =
            new ObservableCollection<DnsModeViewModel>();
        private DnsModeViewModel _selected;
        private DnsTransportViewModel _selectedTransport;
        private DnsPreferenceReport _saved = CreateDefaultReport();
        private string _customPrimary = string.Empty;
        private string _customSecondary = string.Empty;
        private string _validationKey;
        private string _noticeKey;
        private string _modeSignature = string.Empty;
        private bool _awaitingLeakConfirmation;
        private bool _busy;
        private bool _loaded;

        public DnsSettingsViewModel(IServiceChannel channel, Loc loc)
        {
            if (channel == null) throw new ArgumentNullException("channel");
            if (loc == null) throw new ArgumentNullException("loc");

            _channel = channel;
            _loc = loc;

            // Every protocol whose lookups the session can actually carry, plus Automatic. The list
            // is the same whatever the service reports, so it is built where the names are.
            _transports.Add(new DnsTransportViewModel(DnsTransportPreference.Automatic, loc));
            _transports.Add(new DnsTransportViewModel(DnsTransportPreference.Udp, loc));
            _transports.Add(new DnsTransportViewModel(DnsTransportPreference.Tcp, loc));
            _transports.Add(new DnsTransportViewModel(DnsTransportPreference.UdpThenTcp, loc));
            // Automatic is first, and FindTransport falls back to index 0, so it must stay at the
            // head of the list.
            _selectedTransport = _transports[0];

            // Before any report arrives, modes are built from the default report, which the shown
            // defaults give no presets.
            BuildModes(_saved);

            // Apply is live only for the Custom mode and only when no save is in flight.
            Apply = new AsyncCommand(ApplyCustomAsync, () => { return IsCustom && !IsBusy; }, null);
            ConfirmNetworkDns = new AsyncCommand(ConfirmNetworkDnsAsync, () => { return AwaitingLeakConfirmation; }, null);
            CancelNetworkDns = new RelayCommand(AbandonNetworkDns, null);
        }

        public AsyncCommand Apply { get; private set; }
        public AsyncCommand ConfirmNetworkDns { get; private set; }
        public RelayCommand CancelNetworkDns { get; private set; }

        /// <summary>The ways of resolving, in the order they are offered.</summary>
        public IList<DnsModeViewModel> Modes { get { return _modes; } }

        /// <summary>
        /// Whether a preference is in force at all. Off never contacts the service: a configured
        /// resolver is the engine's own business until the person asks for there to be one chosen.
        /// </summary>
        public bool ManualEnabled
        {
            get { return _saved.ManualEnabled; }
            // Setters start the save and return at once; the bound value only settles once the
            // service answers and Adopt raises state.
            set { Forget(SetManualEnabledAsync(value)); }
        }

        /// <summary>The chosen way of resolving.</summary>
        public DnsModeViewModel Mode
        {
            get { return _selected; }
            set { Forget(SetModeAsync(value)); }
        }

        /// <summary>The protocols lookups may be carried by, including Automatic.</summary>
        public IList<DnsTransportViewModel> Transports { get { return _transports; } }

        /// <summary>
        /// The protocol lookups are carried by. Same discipline as <see cref="Mode"/>: nothing is
        /// sent while a tunnel is being verified, and what is shown is what the service kept.
        /// </summary>
        public DnsTransportViewModel Transport
        {
            get { return _selectedTransport; }
            set { Forget(SetTransportAsync(value)); }
        }

        /// <summary>True only when there IS a preference to act on: off, name resolution belongs
        /// to the network, and nothing here would have any effect, so nothing here is offered.</summary>
        public bool IsTransportAvailable
        {
            get { return _saved.ManualEnabled && _saved.ChoosesTransport; }
        }

        /// <summary>
        /// The resolver is one the person asked for, and how it is reached is left to it. The reason
        /// is shown rather than discovered when the control is disabled, so the page explains rather
        /// than grays out.
        /// </summary>
        public bool IsTransportSystemManaged
        {
            get { return _saved.ManualEnabled && !_saved.ChoosesTransport; }
        }

        public string TransportSystemManagedText
        {
            get { return _loc.Get("DnsTransport_SystemManaged", string.Empty); }
        }

        /// <summary>Saves a chosen transport. Disconnected, the service keeps it for the next start.</summary>
        public async Task SetTransportAsync(DnsTransportViewModel value)
        {
            // A repeat or null pick, or one made during a save, is ignored; the selection is
            // changed before the call and reverted by Adopt if refused.
            if (value == null || ReferenceEquals(_selectedTransport, value) || IsBusy) return;
            _selectedTransport = value;
            RaiseState();

            await SaveAsync(_saved.ManualEnabled, _saved.Mode, _saved.CustomPrimary, _saved.CustomSecondary,
                            value.Transport);
        }

        public async Task SetManualEnabledAsync(bool value)
        {
            if (_saved.ManualEnabled == value || IsBusy) return;
            // Toggling the switch drops any pending network-resolver confirmation and restores the
            // saved mode first.
            AbandonNetworkDns();
            await SaveAsync(value, _saved.Mode, _saved.CustomPrimary, _saved.CustomSecondary, _saved.Transport);
        }

        /// <summary>
        /// Saves a chosen way of resolving. <see cref="DnsPreferenceMode.NetworkDns"/> is not
        /// silent: it is put to the person first, as what lookups are used is no longer the software's.
        /// </summary>
        public async Task SetModeAsync(DnsModeViewModel value)
        {
            if (value == null || ReferenceEquals(_selected, value) || IsBusy) return;
            _selected = value;
            _validationKey = null;
            _noticeKey = null;

            // Choosing the network's resolvers sends nothing yet; the save waits for
            // ConfirmNetworkDnsAsync.
            if (value.Mode == DnsPreferenceMode.NetworkDns)
            {
                _awaitingLeakConfirmation = true;
                RaiseState();
                return;
            }

            _awaitingLeakConfirmation = false;

            // Custom sends nothing until addresses are entered and Apply validates them.
            if (value.Mode == DnsPreferenceMode.Custom)
            {
                RaiseState();
                return;
            }

            // Presets clear any custom addresses on the service side by sending null.
            await SaveAsync(_saved.ManualEnabled, value.Mode, null, null, _saved.Transport);
        }

        /// <summary>The first address written by hand.</summary>
        public string CustomPrimary
        {
            get { return _customPrimary; }
            set
            {
                if (string.Equals(_customPrimary, value, StringComparison.Ordinal)) return;
                // Null input is kept as empty so the address judge and trimming never see null.
                _customPrimary = value ?? string.Empty;
                _validationKey = null;
                _noticeKey = null;
                RaiseState();
            }
        }

        /// <summary>The second address written by hand, for backup — optional.</summary>
        public string CustomSecondary
        {
            get { return _customSecondary; }
            set
            {
                if (string.Equals(_customSecondary, value, StringComparison.Ordinal)) return;
                _customSecondary = value ?? string.Empty;
                _validationKey = null;
                _noticeKey = null;
                RaiseState();
            }
        }

        public bool IsBusy { get { return _busy; } }

        /// <summary>Whether the resolver currently being offered is one written here.</summary>
        public bool IsCustom { get { return _selected != null && _selected.Mode == DnsPreferenceMode.Custom; } }

        /// <summary>True while a switch to the network's own resolvers is waiting to be confirmed.</summary>
        public bool AwaitingLeakConfirmation { get { return _awaitingLeakConfirmation; } }

        /// <summary>True while the saved choice is the network's own resolvers.</summary>
        public bool NetworkDnsInForce { get { return _saved.PermitsNetworkDns; } }

        /// <summary>
        /// What the choice actually gives up. Stated plainly, on the page, beside the control —
        /// not only when the control is chosen.
        /// </summary>
        public string LeakWarning { get { return _loc.Get("Dns_LeakWarning"); } }

        public string ValidationText { get { return _validationKey == null ? string.Empty : _loc.Get(_validationKey); } }
        public bool HasValidationProblem { get { return _validationKey != null; } }

        public string NoticeText { get { return _noticeKey == null ? string.Empty : _loc.Get(_noticeKey); } }
        public bool HasNotice { get { return _noticeKey != null; } }

        /// <summary>Reads the service's report and shows it, replacing what was offered before.</summary>
        public async Task ReloadAsync()
        {
            var result = await _channel.CallAsync<DnsPreferenceReport>("dns.get");
            if (!result.Succeeded || result.Value == null) return;

            _loaded = true;
            Adopt(result.Value);
        }

        public void Relocalize()
        {
            foreach (var mode in _modes) mode.Relocalize();
            foreach (var transport in _transports) transport.Relocalize();
            RaiseAll(new[] { "LeakWarning", "ValidationText", "NoticeText", "TransportSystemManagedText" });
        }

        public bool IsLoaded { get { return _loaded; } }

        /// <summary>Validates what was written, then tells the service. Nothing is sent while there is a problem.</summary>
        public async Task ApplyCustomAsync()
        {
            var primaryVerdict = AddressText.Judge(_customPrimary);
            if (primaryVerdict != AddressVerdict.Acceptable)
            {
                _validationKey = KeyFor(primaryVerdict, true);
                RaiseState();
                return;
            }

            // The secondary is optional; blank or whitespace skips its checks and is sent as null.
            if (!string.IsNullOrWhiteSpace(_customSecondary))
            {
                var secondaryVerdict = AddressText.Judge(_customSecondary);
                if (secondaryVerdict != AddressVerdict.Acceptable)
                {
                    _validationKey = KeyFor(secondaryVerdict, false);
                    RaiseState();
                    return;
                }

                // A duplicate pair is refused, judged by AddressText.SameAddress rather than by
                // raw text equality.
                if (AddressText.SameAddress(_customPrimary, _customSecondary))
                {
                    _validationKey = "DnsValidation_Duplicated";
                    RaiseState();
                    return;
                }
            }

            // Addresses are trimmed only after judging, and the text boxes are replaced by what
            // the service returns.
            await SaveAsync(_saved.ManualEnabled, DnsPreferenceMode.Custom, _customPrimary.Trim(),
                            string.IsNullOrWhiteSpace(_customSecondary) ? null : _customSecondary.Trim(),
                            _saved.Transport);
        }

        /// <summary>The person has confirmed that using the network's own resolvers is the intent.</summary>
        public async Task ConfirmNetworkDnsAsync()
        {
            _awaitingLeakConfirmation = false;
            await SaveAsync(_saved.ManualEnabled, DnsPreferenceMode.NetworkDns, null, null, _saved.Transport);
        }

        private void AbandonNetworkDns()
        {
            if (!_awaitingLeakConfirmation) return;
            _awaitingLeakConfirmation = false;
            // The selection falls back to the saved mode, or to the first mode if that mode is no
            // longer offered.
            _selected = Find(_saved.Mode);
            RaiseState();
        }

        // The page is reached by clicking; the work it starts is the settling.
        private static void Forget(Task work) { GC.KeepAlive(work); }

        private async Task SaveAsync(bool manualEnabled, DnsPreferenceMode mode, string primary,
                                     string secondary, DnsTransportPreference transport)
        {
            // IsBusy is set before the call so the setters above ignore new picks until this save
            // returns.
            _busy = true;
            _validationKey = null;
            _noticeKey = null;
            RaiseState();

            var request = new DnsPreferenceRequest
            {
                ManualEnabled = manualEnabled,
                Mode = mode,
                CustomPrimary = mode == DnsPreferenceMode.Custom ? primary : null,
                CustomSecondary = mode == DnsPreferenceMode.Custom ? secondary : null,
                Transport = transport
            };

            var result = await _channel.CallAsync<DnsPreferenceReport>("dns.set", request);
            // Busy is cleared before Adopt so the RaiseState inside it already reports the
            // controls as usable.
            _busy = false;

            if (!result.Succeeded || result.Value == null)
            {
                // The saved choice is shown unchanged, because the service never accepted this one.
                _noticeKey = "Dns_NotSaved";
                // Adopting the old report reverts any optimistic selection made before the call.
                Adopt(_saved);
                return;
            }

            _loaded = true;
            Adopt(result.Value);
            // The notice is set after Adopt and raised again here, since Adopt's raise came before
            // it.
            _noticeKey = "Dns_Saved";
            RaiseState();
        }

        private void Adopt(DnsPreferenceReport report)
        {
            _saved = report;
            BuildModes(report);
            _selected = Find(report.Mode);
            _selectedTransport = FindTransport(report.Transport);
            _customPrimary = report.CustomPrimary ?? string.Empty;
            _customSecondary = report.CustomSecondary ?? string.Empty;
            _awaitingLeakConfirmation = false;
            RaiseState();
        }

        private void BuildModes(DnsPreferenceReport report)
        {
            string signature = Signature(report);
            // Modes are rebuilt only when the preset list changes, so selections keep their
            // identity across reports that differ elsewhere.
            if (_modes.Count > 0 && string.Equals(signature, _modeSignature, StringComparison.Ordinal)) return;

            _modeSignature = signature;
            _modes.Clear();
            // Automatic comes first, which makes it the fallback that Find returns for an unknown
            // mode.
            _modes.Add(new DnsModeViewModel(DnsPreferenceMode.Automatic, _loc, null));

            foreach (var preset in report.Presets)
            {
                _modes.Add(new DnsModeViewModel(preset.Mode, _loc, Describe(preset)));
            }

            _modes.Add(new DnsModeViewModel(DnsPreferenceMode.Custom, _loc, null));
            _modes.Add(new DnsModeViewModel(DnsPreferenceMode.NetworkDns, _loc, null));
        }

        private static string Signature(DnsPreferenceReport report)
        {
            var builder = new System.Text.StringBuilder();
            foreach (var preset in report.Presets)
            {
                // The signature covers mode and both addresses of each preset in order; a change
                // in any of them forces a rebuild.
                builder.Append((int)preset.Mode).Append('|').Append(preset.Primary)
                    .Append('|').Append(preset.Secondary).Append(';');
            }
            return builder.ToString();
        }

        private static string Describe(DnsPresetInfo preset)
        {
            string primary = DisplayText.Sanitize(preset.Primary, 96);
            // A preset whose primary sanitizes to null shows no addresses at all, even with a
            // usable secondary.
            if (primary == null) return null;
            string secondary = DisplayText.Sanitize(preset.Secondary, 96);
            return secondary == null ? primary : primary + "  ·  " + secondary;
        }

        private DnsModeViewModel Find(DnsPreferenceMode mode)
        {
            foreach (var candidate in _modes) { if (candidate.Mode == mode) return candidate; }
            return _modes.Count > 0 ? _modes[0] : null;
        }

        private DnsTransportViewModel FindTransport(DnsTransportPreference transport)
        {
            foreach (var candidate in _transports) { if (candidate.Transport == transport) return candidate; }
            return _transports[0];
        }

        private static string KeyFor(AddressVerdict verdict, bool isPrimary)
        {
            switch (verdict)
            {
                // An empty secondary cannot reach here because blank ones are skipped, so it is
                // reported as malformed.
                case AddressVerdict.Empty: return isPrimary ? "DnsValidation_PrimaryMissing" : "DnsValidation_Malformed";
                case AddressVerdict.Unusable: return "DnsValidation_Unusable";
                default: return "DnsValidation_Malformed";
            }
        }

        private void RaiseState()
        {
            RaiseAll(new[] { "ManualEnabled", "Mode", "CustomPrimary", "CustomSecondary", "IsBusy", "IsCustom",
                             "IsLoaded", "AwaitingLeakConfirmation", "NetworkDnsInForce", "Transport",
                             "IsTransportAvailable", "IsTransportSystemManaged", "TransportSystemManagedText",
                             "ValidationText", "HasValidationProblem", "NoticeText", "HasNotice" });
            // Command availability depends on IsBusy, IsCustom and the confirmation flag, all
            // changed alongside the raised names.
            Apply.RaiseCanExecuteChanged();
            ConfirmNetworkDns.RaiseCanExecuteChanged();
        }

        private static DnsPreferenceReport CreateDefaultReport()
        {
            return new DnsPreferenceReport
            {
                ManualEnabled = false,
                Mode = DnsPreferenceMode.Automatic,
                EffectiveMode = DnsPreferenceMode.Automatic,
                PermitsNetworkDns = false,
                Transport = DnsTransportPreference.Automatic,
                EffectiveTransport = DnsTransportPreference.Automatic,
                ChoosesTransport = true
            };
        }
    }
}
