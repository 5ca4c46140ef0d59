/*
 * Gathers service-reported state into localized label/value lines and offers a guarded network
 * repair. RefreshAsync queries service info, connection, engine and network state one after
 * another, caches each result, and then rebuilds Lines from those caches. Apply feeds a connection
 * report received elsewhere into the same rebuild. Repair runs only while CanRepair holds. It asks
 * for confirmation, calls the service's repair, turns the outcome into RepairText and
 * RepairSeverity, and always finishes with a fresh refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;
using Brinoto.App.Services;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Brinoto.App.Presentation;

namespace Brinoto.App.ViewModels
{
    /// <summary>
    /// Diagnostics and maintenance. Every state shown is measured by the service; nothing here
    /// invents one. "Repair" is offered only over a healthy link and only when the connection is
    /// not running, because repairing under a live session would tear down what it found.
    /// </summary>
    public sealed class DiagnosticsViewModel : ObservableObject
    {
        private readonly IServiceChannel _channel;
        private readonly Loc _loc;
        /// <summary>
        /// These four cached reports are what Rebuild reads. Every refresh overwrites each one with
        /// whatever value its call carried.
        /// </summary>
        private ConnectionStatusReport _connection;
        private ServiceInfoResponse _service;
        private NetworkStateStatusResponse _networkState;
        private EngineStatusResponse _engine;
        private bool _busy;
        /// <summary>
        /// Unlike _busy, this flag also blocks CanRepair, so a second repair cannot start while one
        /// is pending.
        /// </summary>
        private bool _repairing;
        private NoticeSeverity _repairSeverity;
        /// <summary>
        /// Starts empty, and SetRepairText turns null into empty, so HasRepairText never reads
        /// Length on null.
        /// </summary>
        private string _repairText = string.Empty;

        public DiagnosticsViewModel(IServiceChannel channel, Loc loc)
        {
            if (channel == null) throw new ArgumentNullException("channel");
            if (loc == null) throw new ArgumentNullException("loc");
            _channel = channel;
            _loc = loc;

            Lines = new ObservableCollection<DiagnosticLine>();
            Check = new AsyncCommand(RefreshAsync, null, null);
            // CanRepair is only re-read when RaiseCanExecuteChanged is called, which is why
            // refresh, Apply and the IsRepairing setter each call it.
            Repair = new AsyncCommand(RepairAsync, () => { return CanRepair; }, null);
        }

        public ObservableCollection<DiagnosticLine> Lines { get; private set; }
        public AsyncCommand Check { get; private set; }
        public AsyncCommand Repair { get; private set; }

        /// <summary>Asks before repairing.</summary>
        public Func<string, string, Task<bool>> ConfirmAsync { get; set; }

        public bool IsBusy
        {
            get { return _busy; }
            private set { Set(ref _busy, value); }
        }

        public bool IsRepairing
        {
            get { return _repairing; }
            private set
            {
                // Set reports whether the value changed. Only on a real change are CanRepair and
                // the command state re-announced, since CanRepair reads _repairing.
                if (Set(ref _repairing, value))
                {
                    Raise("CanRepair");
                    Repair.RaiseCanExecuteChanged();
                }
            }
        }

        public bool CanRepair
        {
            get
            {
                // Example: with the link Connected, no repair pending and no connection report
                // yet, ConnectionIsRunning is false and repair is allowed.
                return !_repairing
                    && !ConnectionIsRunning
                    && _channel.LinkState == ServiceLinkState.Connected;
            }
        }

        public bool ConnectionIsRunning
        {
            // A missing report counts as not running. Otherwise the state's own rule decides
            // whether manual repair is permitted.
            get { return _connection != null && !ConnectionStates.AllowsManualRepair(_connection.State); }
        }

        public string RepairText { get { return _repairText; } }
        public NoticeSeverity RepairSeverity { get { return _repairSeverity; } }
        public bool HasRepairText { get { return _repairText.Length > 0; } }

        /// <summary>The version of this interface.</summary>
        public static string InterfaceVersion
        {
            get
            {
                var name = typeof(DiagnosticsViewModel).Assembly.GetName();
                // Falls back to "0.0.0" when the assembly carries no version.
                return name.Version != null ? name.Version.ToString() : "0.0.0";
            }
        }

        public static string ContractVersionText { get { return ContractVersion.Display; } }

        /// <summary>Asks the service everything it will say.</summary>
        public async Task RefreshAsync()
        {
            IsBusy = true;
            try
            {
                // The calls are awaited in sequence, so each waits for the previous one. The value
                // is stored without checking Succeeded.
                var service = await _channel.CallAsync<ServiceInfoResponse>("service.info");
                _service = service.Value;

                var connection = await _channel.CallAsync<ConnectionStatusReport>("connection.status");
                _connection = connection.Value;

                var engine = await _channel.CallAsync<EngineStatusResponse>("engine.status");
                _engine = engine.Value;

                var networkState = await _channel.CallAsync<NetworkStateStatusResponse>("netstate.status");
                _networkState = networkState.Value;

                // The lines are rebuilt once, after all four reports are stored, and only then are
                // the dependent properties and the command re-announced.
                Rebuild();
                RaiseAll(new[] { "ConnectionIsRunning", "CanRepair" });
                Repair.RaiseCanExecuteChanged();
            }
            finally
            {
                // Cleared in finally, so a call that throws still leaves IsBusy false.
                IsBusy = false;
            }
        }

        /// <summary>Adopts a report already received, without calling again.</summary>
        public void Apply(ConnectionStatusReport report)
        {
            // Only the connection report is replaced. Service, engine and network-state lines keep
            // their last refreshed values.
            _connection = report;
            Rebuild();
            RaiseAll(new[] { "ConnectionIsRunning", "CanRepair" });
            Repair.RaiseCanExecuteChanged();
        }

        private async Task RepairAsync()
        {
            // ConfirmedAsync yields false when no ConfirmAsync handler is set, so repair never
            // proceeds without a prompt.
            bool confirmed = await ConfirmedAsync();
            if (!confirmed) return;

            IsRepairing = true;
            // Clears any earlier result before the call, so stale text is not shown beside a new
            // attempt.
            SetRepairText(string.Empty, NoticeSeverity.Information);
            try
            {
                // Repair is given 90 seconds.
                var result = await _channel.CallAsync<NetworkRepairResponse>(
                    "netstate.repair", null, TimeSpan.FromSeconds(90));

                if (!result.Succeeded)
                {
                    // The error's code name chooses the text, and Error_Unexpected is used when
                    // there is no error or no matching text.
                    SetRepairText(_loc.Get(TextKeys.Error(result.Error == null ? null : result.Error.CodeName), "Error_Unexpected"),
                                  NoticeSeverity.Warning);
                    // Returning still runs the finally block, so a failed repair is followed by a
                    // refresh too.
                    return;
                }

                Describe(result.Value);
            }
            finally
            {
                // IsRepairing is cleared before the refresh, so the refresh's CanRepair evaluation
                // sees the repair as finished.
                IsRepairing = false;
                await RefreshAsync();
            }
        }

        private void Describe(NetworkRepairResponse response)
        {
            // Any outcome not listed here, including unknown values, falls through to
            // Repair_Failed at Error severity.
            switch (response.Outcome)
            {
                case NetworkRepairOutcome.Restored:
                    SetRepairText(_loc.Format("Repair_Restored", response.Restored), NoticeSeverity.Information);
                    break;
                case NetworkRepairOutcome.AlreadyClean:
                    SetRepairText(_loc.Get("Repair_AlreadyClean"), NoticeSeverity.Information);
                    break;
                case NetworkRepairOutcome.SkippedOwnershipChanged:
                    // Only the conflict count fills this text. The Conflict case below reports
                    // both the restored and conflict counts.
                    SetRepairText(_loc.Format("Repair_OwnershipChanged", response.Conflicts), NoticeSeverity.Warning);
                    break;
                case NetworkRepairOutcome.Conflict:
                    SetRepairText(_loc.Format("Repair_Conflict", response.Restored, response.Conflicts), NoticeSeverity.Warning);
                    break;
                default:
                    SetRepairText(_loc.Get("Repair_Failed"), NoticeSeverity.Error);
                    break;
            }
        }

        private Task<bool> ConfirmedAsync()
        {
            if (ConfirmAsync != null) return ConfirmAsync(_loc.Get("Repair_ConfirmTitle"), _loc.Get("Repair_ConfirmBody"));
            return Task.FromResult(false);
        }

        private void SetRepairText(string text, NoticeSeverity severity)
        {
            _repairText = text ?? string.Empty;
            _repairSeverity = severity;
            RaiseAll(new[] { "RepairText", "RepairSeverity", "HasRepairText" });
        }

        public void Relocalize()
        {
            // Labels and values are localized when lines are built, so the whole list is rebuilt.
            Rebuild();
        }

        /// <summary>Turns what the service reported into lines the reader understands.</summary>
        private void Rebuild()
        {
            // Every rebuild starts from an empty list and adds lines in a fixed order.
            Lines.Clear();

            // The text key is built from the link-state name, for example "Link_Connected" when
            // LinkState is Connected.
            Add("Diagnostics_Link", _loc.Get("Link_" + _channel.LinkState));

            Add("Diagnostics_InterfaceVersion", InterfaceVersion, technical: true);
            Add("Diagnostics_ContractVersion", ContractVersionText, technical: true);

            if (_service != null)
            {
                Add("Diagnostics_ServiceVersion", DisplayText.SanitizeOr(_service.ServiceVersion, "?"), technical: true);
                Add("Diagnostics_ServiceContract", DisplayText.SanitizeOr(_service.ContractVersion, "?"), technical: true);
                Add("Diagnostics_ServiceIdentity", DisplayText.SanitizeOr(_service.RunningAs, "?"), technical: true);
            }
            else
            {
                // Without service info, a single line marks the service version as unavailable.
                Add("Diagnostics_ServiceVersion", _loc.Get("Value_Unavailable"));
            }

            if (_connection != null)
            {
                // Each connection-derived line falls back to a generic "unknown" text when no
                // specific text exists.
                Add("Diagnostics_State", _loc.Get(TextKeys.State(_connection.State), "State_Unknown"));

                Add("Diagnostics_Engine", Health(_connection.Engine));
                Add("Diagnostics_LocalProxy", Health(_connection.LocalProxy));
                Add("Diagnostics_Tunnel", Health(_connection.Tunnel));
                Add("Diagnostics_Routes", Health(_connection.Routes));
                Add("Diagnostics_Dns", Health(_connection.Dns));
                Add("Diagnostics_Verification", Health(_connection.Verification));
                Add("Diagnostics_TrafficVerified", _loc.Get(_connection.TrafficVerified ? "Value_Yes" : "Value_No"));

                // Adds one line per reported degradation.
                foreach (var degradation in _connection.Degradations)
                {
                    Add("Diagnostics_Degraded", _loc.Get(TextKeys.Degradation(degradation), "Degradation_Unknown"));
                }

                if (_connection.LastFailure != null)
                {
                    Add("Diagnostics_LastError", _loc.Get(TextKeys.Error(_connection.LastFailure.CodeName), "Error_Unexpected"));
                    // The numeric code is printed in the invariant culture, so it reads the same
                    // in every language.
                    Add("Diagnostics_LastErrorCode", _connection.LastFailure.Code.ToString(CultureInfo.InvariantCulture), technical: true);
                }

                if (!string.IsNullOrEmpty(_connection.AttemptId))
                {
                    string attempt = _connection.AttemptId;
                    // Shows at most the first 8 characters, so "abcdef0123" appears as "abcdef01".
                    Add("Diagnostics_Attempt", attempt.Length > 8 ? attempt.Substring(0, 8) : attempt, technical: true);
                }
            }

            if (_engine != null)
            {
                Add("Diagnostics_EngineName", DisplayText.SanitizeOr(_engine.EngineName, "?"));
                Add("Diagnostics_EngineVersion", DisplayText.SanitizeOr(_engine.EngineVersion, "?"), technical: true);
            }

            if (_networkState != null)
            {
                Add("Diagnostics_ChangesAllowed", _loc.Get(_networkState.ChangesAllowed ? "Value_Yes" : "Value_No"));
                // The unresolved count appears only when it is above zero.
                if (_networkState.Unresolved > 0)
                {
                    Add("Diagnostics_UnresolvedChanges", _networkState.Unresolved.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        private string Health(SubsystemReport report)
        {
            return _loc.Get(TextKeys.Subsystem(report), "Subsystem_Unknown");
        }

        private void Add(string labelKey, string value, bool technical = false)
        {
            // Only the label is localized here. The value is passed through as given, along with
            // the technical flag.
            Lines.Add(new DiagnosticLine(_loc.Get(labelKey), value, technical));
        }
    }
}
