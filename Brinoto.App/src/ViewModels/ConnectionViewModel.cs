/*
 * Turns the service's connection status reports into the text, flags and commands that a
 * connection panel binds to, and adds a small immutable diagnostic line type. Apply and
 * ApplyPushed replace the held report and raise change notifications for the properties derived
 * from it. The Begin/End request pairs set local submitting and stopping flags that override the
 * report in the headline, stage and primary action until the matching End call or a push clears
 * them. One primary command routes a single button to connect or disconnect through replaceable
 * hooks. Separate paths fetch or build copyable problem details, and run a connection test whose
 * result is dropped once the connection it measured is gone.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;
using Brinoto.App.Services;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using Brinoto.App.Presentation;

namespace Brinoto.App.ViewModels
{
    /// <summary>
    /// Every public getter is computed from _report plus the local flags below, so each change to
    /// either must be followed by the matching Raise call, or bound views keep showing old values.
    /// </summary>
    public sealed class ConnectionViewModel : ObservableObject
    {
        private readonly IServiceChannel _channel;
        private readonly Loc _loc;
        /// <summary>
        /// Clock used for the uptime figure and for the timestamp in LocalDetails; it defaults to
        /// DateTime.UtcNow, which matches the Utc in ConnectedSinceUtc.
        /// </summary>
        private readonly Func<DateTime> _now;

        /// <summary>
        /// Starts from a synthetic Disconnected report so getters never dereference null before the
        /// first Apply; Apply falls back to the same report when given null.
        /// </summary>
        private ConnectionStatusReport _report = Nothing();
        /// <summary>
        /// Set by BeginConnectRequest, cleared by EndConnectRequest, BeginStopRequest or any pushed
        /// report.
        /// </summary>
        private bool _submitting;
        /// <summary>
        /// Set by BeginStopRequest; cleared by EndStopRequest, or by a push whose state is neither
        /// in flight nor usable.
        /// </summary>
        private bool _stopping;
        /// <summary>
        /// Captured when a stop begins and used only to choose between the Disconnecting and
        /// Cancelling headline.
        /// </summary>
        private bool _stoppingFromLiveConnection;
        /// <summary>
        /// These three display strings are cached rather than read from the report, and only
        /// SetSelection (while idle) and SetActiveProfile change them.
        /// </summary>
        private string _profileName;
        private string _serverLabel;
        private string _protocol;
        /// <summary>
        /// True only when a selected profile exists and is not marked Unsupported; it gates CanAct
        /// for Connect and feeds NeedsAServer.
        /// </summary>
        private bool _canSelectProfile;
        /// <summary>
        /// A local problem raised when the service cannot be reached. It takes precedence in every
        /// Problem getter and is cleared by Apply or ClearLocalProblem.
        /// </summary>
        private bool _serviceNotRunning;

        public ConnectionViewModel(IServiceChannel channel, Loc loc, Func<DateTime> now = null)
        {
            if (channel == null) { throw new ArgumentNullException("channel"); }
            if (loc == null) { throw new ArgumentNullException("loc"); }
            _channel = channel;
            _loc = loc;
            _now = now ?? (() => DateTime.UtcNow);

            Notices = new ObservableCollection<NoticeViewModel>();
            // Both parts of the predicate depend on report and flag state, which is why RaiseState
            // and SetSelection call Primary.RaiseCanExecuteChanged.
            Primary = new AsyncCommand(RunPrimaryAsync, () => PrimaryAction != PrimaryAction.Wait && CanAct);
        }

        public AsyncCommand Primary { get; private set; }

        public ObservableCollection<NoticeViewModel> Notices { get; private set; }

        public ConnectionStatusReport Report { get { return _report; } }

        public ConnectionState State { get { return _report.State; } }

        public string StateText
        {
            // While a connect request is being submitted, the submitting text replaces the
            // report's state name; State_Unknown is passed as the alternative key in both
            // branches.
            get { return IsSubmitting ? _loc.Get(TextKeys.Connection_Submitting, TextKeys.State_Unknown) : _loc.Get(TextKeys.State(_report.State), TextKeys.State_Unknown); }
        }

        public bool IsSubmitting { get { return _submitting; } }

        public string HeadlineText
        {
            get
            {
                // Priority is stop first, then submission, then the report. Stopping from
                // Connected shows the Disconnecting wording even while the report still says
                // Connected.
                if (_stopping)
                {
                    return _loc.Get(_stoppingFromLiveConnection ? TextKeys.Connection_Disconnecting : TextKeys.Connection_Cancelling);
                }
                if (IsSubmitting) { return _loc.Get(TextKeys.Connection_Connecting); }
                return ConnectionStates.IsInFlight(_report.State)
                    ? _loc.Get(TextKeys.Connection_Connecting)
                    : _loc.Get(TextKeys.State(_report.State), TextKeys.State_Unknown);
            }
        }

        public string StageText
        {
            get
            {
                if (_stopping)
                {
                    // During a stop, the stage is shown only once the report has reached
                    // Disconnecting. Before that the line stays blank, so it does
                    // not show the stage being abandoned.
                    return _report.State == ConnectionState.Disconnecting
                        ? _loc.Get(TextKeys.State(_report.State), TextKeys.State_Unknown)
                        : string.Empty;
                }
                // Submission shows its own stage line before the service has reported any
                // in-flight state.
                if (IsSubmitting) { return _loc.Get(TextKeys.Connection_Submitting, TextKeys.State_Unknown); }
                // Outside a stop or submission, the stage line is filled only for states
                // ConnectionStates.IsInFlight accepts; settled states leave it blank because the
                // headline already names them.
                return ConnectionStates.IsInFlight(_report.State)
                    ? _loc.Get(TextKeys.State(_report.State), TextKeys.State_Unknown)
                    : string.Empty;
            }
        }

        public string DetailText
        {
            get
            {
                // Needs an active Reconnect block. With Attempt 2 and Limit 5, both numbers are
                // passed to the Connection_ReconnectingAttempt format.
                if (_report.State == ConnectionState.Reconnecting && _report.Reconnect != null && _report.Reconnect.Active)
                {
                    return _loc.Format(TextKeys.Connection_ReconnectingAttempt, _report.Reconnect.Attempt, _report.Reconnect.Limit);
                }
                // Only the first degradation is shown here; RebuildNotices turns the rest into
                // warning notices.
                if (_report.State == ConnectionState.Degraded && _report.Degradations.Count > 0)
                {
                    return _loc.Get(TextKeys.Degradation(_report.Degradations[0]), TextKeys.Degradation_Unknown);
                }
                // Within this branch, !HasProblem holds only when the failure code is
                // OperationCancelled and the service is reachable, so a user cancellation gets a
                // quiet detail line instead of the problem panel.
                if (_report.State == ConnectionState.Failed && _report.LastFailure != null && !HasProblem)
                {
                    return _loc.Get(TextKeys.Error(_report.LastFailure.CodeName), TextKeys.Error_Unexpected);
                }
                return string.Empty;
            }
        }

        public string ProfileName { get { return _profileName; } }

        public string ServerLabel { get { return _serverLabel; } }

        public string Protocol { get { return _protocol; } }

        public bool TrafficVerified { get { return _report.TrafficVerified; } }

        public bool IsOnline
        {
            // Reconnecting is not online, so UptimeText shows no duration and CanTest is false
            // during a reconnect.
            get { return _report.State == ConnectionState.Connected || _report.State == ConnectionState.Degraded; }
        }

        public bool IsBusy
        {
            get
            {
                // Local flags win over the report. Among report states, Disconnecting,
                // Reconnecting and the in-progress states are busy, while anything not listed (for
                // example Failed or RecoveryRequired) is not.
                if (_submitting || _stopping) { return true; }
                switch (_report.State)
                {
                    case ConnectionState.Preparing:
                    case ConnectionState.Preflighting:
                    case ConnectionState.WaitingForEngine:
                    case ConnectionState.PreparingNetwork:
                    case ConnectionState.StartingEngine:
                    case ConnectionState.StartingTunnel:
                    case ConnectionState.ConfiguringRoutes:
                    case ConnectionState.ConfiguringDns:
                    case ConnectionState.Verifying:
                    case ConnectionState.Disconnecting:
                    case ConnectionState.Reconnecting:
                    case ConnectionState.Recovering:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Raised alongside IsBusy in RaiseState, so both always change together.
        /// </summary>
        public bool ShowIndeterminateProgress { get { return IsBusy; } }

        public PrimaryAction PrimaryAction
        {
            get
            {
                // Stopping outranks submitting; BeginStopRequest also clears _submitting, so both
                // flags are never acted on together.
                if (_stopping) { return PrimaryAction.Wait; }
                if (_submitting) { return PrimaryAction.Cancel; }
                switch (_report.State)
                {
                    // Reconnecting is treated as a live connection, so the button offers
                    // Disconnect rather than Cancel.
                    case ConnectionState.Connected:
                    case ConnectionState.Degraded:
                    case ConnectionState.Reconnecting:
                        return PrimaryAction.Disconnect;
                    case ConnectionState.Disconnecting:
                        return PrimaryAction.Wait;
                    // RecoveryRequired gets its own label, but RunPrimaryAsync sends it through
                    // the same disconnect path.
                    case ConnectionState.RecoveryRequired:
                        return PrimaryAction.PutSettingsBack;
                    case ConnectionState.Preparing:
                    case ConnectionState.Preflighting:
                    case ConnectionState.WaitingForEngine:
                    case ConnectionState.PreparingNetwork:
                    case ConnectionState.StartingEngine:
                    case ConnectionState.StartingTunnel:
                    case ConnectionState.ConfiguringRoutes:
                    case ConnectionState.ConfiguringDns:
                    case ConnectionState.Verifying:
                    case ConnectionState.Recovering:
                        return PrimaryAction.Cancel;
                    // Disconnected, Failed and any state not listed above fall through to Connect.
                    default:
                        return PrimaryAction.Connect;
                }
            }
        }

        /// <summary>The same <c>connection.disconnect</c> service call acts under two names — it
        /// <em>cancels</em> an attempt in progress and <em>disconnects</em> a live one.</summary>
        public bool IsStopAction
        {
            get
            {
                // True for every action except Connect and Wait.
                PrimaryAction action = PrimaryAction;
                return action == PrimaryAction.Cancel
                    || action == PrimaryAction.Disconnect
                    || action == PrimaryAction.PutSettingsBack;
            }
        }

        public string PrimaryText
        {
            // The key is built from the enum member's name, for example
            // "ConnectionAction_Disconnect", so renaming a PrimaryAction member changes which text
            // is looked up.
            get { return _loc.Get("ConnectionAction_" + PrimaryAction); }
        }

        public bool CanAct
        {
            get
            {
                // Link state is read live, but CanAct is re-raised only by RaiseState and
                // SetSelection, so a link change shows once one of those runs.
                bool linkUp = _channel.LinkState == ServiceLinkState.Connected;
                return PrimaryAction == PrimaryAction.Connect
                    ? _canSelectProfile && linkUp
                    : linkUp;
            }
        }

        /// <summary>
        /// The report's traffic and latency figures are nullable; HasTraffic and HasLatency tell
        /// the view whether any value exists.
        /// </summary>
        public string SentText { get { return Quantities.Bytes(_report.BytesSent, _loc); } }

        public string ReceivedText { get { return Quantities.Bytes(_report.BytesReceived, _loc); } }

        public bool HasTraffic { get { return _report.BytesSent.HasValue || _report.BytesReceived.HasValue; } }

        public string LatencyText { get { return Quantities.Milliseconds(_report.LatencyMilliseconds, _loc); } }

        public bool HasLatency { get { return _report.LatencyMilliseconds.HasValue; } }

        public string UptimeText
        {
            get
            {
                // For example, a clock at 10:05:00 and ConnectedSinceUtc at 10:00:00 pass a
                // five-minute span. When offline or without a start time, null is passed to get
                // the empty form.
                return IsOnline && _report.ConnectedSinceUtc.HasValue
                    ? Quantities.Duration(_now() - _report.ConnectedSinceUtc.Value, _loc)
                    : Quantities.Duration(null, _loc);
            }
        }

        public bool ReconnectExhausted
        {
            get { return _report.Reconnect != null && _report.Reconnect.Exhausted; }
        }

        /// <summary>True only when there genuinely is no server to press Connect about.</summary>
        public bool NeedsAServer
        {
            // With no selectable profile and Disconnected, this is true; while Connected or busy
            // it stays false even with nothing selected.
            get { return !_canSelectProfile && !IsOnline && !IsBusy; }
        }

        public event EventHandler ServersRequested;

        public void RequestServers()
        {
            // Copying the delegate to a local before the null check keeps an unsubscribe between
            // check and call from causing a null invocation.
            EventHandler handler = ServersRequested;
            if (handler != null) { handler(this, EventArgs.Empty); }
        }

        public void SetSelection(ProfileSummary profile)
        {
            // A profile marked Unsupported cannot be connected, so it counts as having nothing to
            // select, and CanAct stays false for Connect.
            _canSelectProfile = profile != null && profile.Compatibility != ProfileCompatibility.Unsupported;
            // While online or busy, the shown name stays on the profile in use; a new selection
            // then only changes whether Connect would be allowed.
            if (!IsOnline && !IsBusy)
            {
                // Missing display names fall back to the localized unnamed-server text; server
                // label and protocol are passed to Sanitize with a limit of 96.
                _profileName = profile == null ? null : DisplayText.SanitizeOr(profile.DisplayName, _loc.Get(TextKeys.Server_Unnamed));
                _serverLabel = profile == null ? null : DisplayText.Sanitize(profile.ServerLabel, 96);
                _protocol = profile == null ? null : DisplayText.Sanitize(profile.Protocol, 96);
            }
            // CanAct and NeedsAServer are raised even when the display fields were left alone,
            // because _canSelectProfile always changes.
            RaiseAll("ProfileName", "ServerLabel", "Protocol", "CanAct", "NeedsAServer");
            Primary.RaiseCanExecuteChanged();
        }

        public void SetActiveProfile(ProfileSummary profile)
        {
            // A null profile leaves the current text in place. Unlike SetSelection, this updates
            // in any state and never touches _canSelectProfile.
            if (profile == null) { return; }
            _profileName = DisplayText.SanitizeOr(profile.DisplayName, _loc.Get(TextKeys.Server_Unnamed));
            _serverLabel = DisplayText.Sanitize(profile.ServerLabel, 96);
            _protocol = DisplayText.Sanitize(profile.Protocol, 96);
            RaiseAll("ProfileName", "ServerLabel", "Protocol");
        }

        // ------------------------------------------------------------- submission

        /// <summary>Called around a connect request, which the visible stages cannot describe.</summary>
        public void BeginConnectRequest()
        {
            // Repeated Begin or End calls are no-ops, so they do not raise duplicate
            // notifications.
            if (_submitting) { return; }
            _submitting = true;
            RaiseState();
        }

        public void EndConnectRequest()
        {
            if (!_submitting) { return; }
            _submitting = false;
            RaiseState();
        }

        public void BeginStopRequest()
        {
            if (_stopping)
            {
                return;
            }
            // Read before any flag changes, so the choice reflects the report at the moment the
            // stop was requested.
            _stoppingFromLiveConnection = ConnectionStates.IsUsable(_report.State);
            _stopping = true;
            // A stop supersedes a pending connect submission.
            _submitting = false;
            RaiseState();
        }

        public void EndStopRequest()
        {
            if (!_stopping)
            {
                return;
            }
            _stopping = false;
            RaiseState();
        }

        // --------------------------------------------------------------- reports

        /// <summary>A push is the service saying what happened, so it ends the submission grace.</summary>
        public void ApplyPushed(ConnectionStatusReport report)
        {
            if (report == null) { return; }
            // Any push ends the submission grace, whether or not EndConnectRequest has been called
            // yet.
            _submitting = false;
            // A disconnect call can return after a transition really starts. Keep the requested
            // wait until that in-flight state has naturally reached a terminal state.
            if (_stopping && !ConnectionStates.IsInFlight(report.State) && !ConnectionStates.IsUsable(report.State))
            {
                _stopping = false;
            }
            // Apply is what actually stores the report; the flag changes above only affect how it
            // is shown.
            Apply(report);
        }

        public void Apply(ConnectionStatusReport report)
        {
            // Any report, even a null one, clears the local service-not-running problem. Notices
            // are rebuilt before the state is raised, and ForgetStaleTest runs after _report is
            // replaced so it compares against the new AttemptId.
            _report = report ?? Nothing();
            _serviceNotRunning = false;
            RebuildNotices();
            RaiseState();
            RaiseProblem();
            ForgetStaleTest();
            // Raised unconditionally so CanTest follows the new IsOnline even when no test result
            // was cleared.
            RaiseTest();
        }

        private void RaiseState()
        {
            // Any new property derived from the report or the submit and stop flags must be added
            // to this list, or the view will not refresh it.
            RaiseAll("Report", "State", "StateText", "HeadlineText", "StageText", "DetailText",
                     "TrafficVerified", "IsOnline", "IsBusy", "IsSubmitting", "ShowIndeterminateProgress",
                     "PrimaryAction", "IsStopAction", "PrimaryText", "CanAct", "SentText", "ReceivedText",
                     "HasTraffic", "LatencyText", "HasLatency", "UptimeText", "NeedsAServer", "ReconnectExhausted");
            Primary.RaiseCanExecuteChanged();
        }

        /// <summary>The words of this view must follow the current language.</summary>
        public void Relocalize()
        {
            // Notices and problem text hold rendered strings, so they are rebuilt in the new
            // language.
            RebuildNotices();
            RaiseProblem();
            // A finished test result is stored only as rendered text, so it is dropped rather than
            // translated; a running test keeps its text until it completes.
            if (!_testing && _testResultText != null)
            {
                _testResultText = null;
                _testSucceeded = null;
                RaiseTest();
            }
            RaiseAll("StateText", "HeadlineText", "StageText", "DetailText", "PrimaryText",
                     "SentText", "ReceivedText", "LatencyText", "UptimeText", "ProfileName");
        }

        /// <summary>
        /// The caller drives the timing; nothing in this class schedules Tick.
        /// </summary>
        public void Tick()
        {
            // Uptime is the only figure that changes with time alone.
            Raise("UptimeText");
        }

        // ------------------------------------------------------------- primary

        private async Task RunPrimaryAsync()
        {
            // The action is read at press time, so the same button does different work depending
            // on the state when it is pressed.
            switch (PrimaryAction)
            {
                case PrimaryAction.Wait:
                    break;
                case PrimaryAction.Connect:
                    // The connect task is stored and not awaited, so the command returns at once,
                    // and a second press while it is still running is ignored.
                    Task previous = PendingConnect;
                    if (previous != null && !previous.IsCompleted) { break; }   // already submitting
                    PendingConnect = ConnectRequested();
                    break;
                case PrimaryAction.Cancel:
                    // Cancel, Disconnect and PutSettingsBack all use the same awaited disconnect
                    // call; the report it returns is not applied here.
                    await DisconnectRequested().ConfigureAwait(true);
                    break;
                case PrimaryAction.Disconnect:
                    await DisconnectRequested().ConfigureAwait(true);
                    break;
                case PrimaryAction.PutSettingsBack:
                    await DisconnectRequested().ConfigureAwait(true);
                    break;
            }
        }

        /// <summary>The submission itself, kept so a repeat press cannot start a second one.</summary>
        internal Task PendingConnect { get; private set; }

        public Func<Task> DisconnectRequestedAsync { get; set; }

        private Task DisconnectRequested()
        {
            // A host-assigned hook replaces the direct channel call.
            Func<Task> hook = DisconnectRequestedAsync;
            return hook != null
                ? hook()
                : _channel.CallAsync<ConnectionStatusReport>("connection.disconnect");
        }

        public Func<Task> ConnectRequestedAsync { get; set; }

        private Task ConnectRequested()
        {
            Func<Task> hook = ConnectRequestedAsync;
            // With no hook assigned, Connect does nothing and yields a completed task.
            return hook != null ? hook() : Task.FromResult(0);
        }

        // -------------------------------------------------------------- notices

        private void RebuildNotices()
        {
            // Rebuilt from scratch each time, in this order: announcements, extra degradations,
            // reconnect exhausted, then waiting for network.
            Notices.Clear();
            foreach (var announcement in _report.Announcements)
            {
                Notices.Add(new NoticeViewModel(
                    _loc.Get(TextKeys.Announcement(announcement.Kind), TextKeys.Announcement_Unknown),
                    NoticeSeverity.Information, NoticeKind.Other));
            }
            if (_report.State == ConnectionState.Degraded)
            {
                // The first degradation is already the headline; list only the ones beyond it.
                for (int i = 1; i < _report.Degradations.Count; i++)
                {
                    Notices.Add(new NoticeViewModel(
                        _loc.Get(TextKeys.Degradation(_report.Degradations[i]), TextKeys.Degradation_Unknown),
                        NoticeSeverity.Warning, NoticeKind.Other));
                }
            }
            // The exhausted notice is added only when the problem panel is not showing.
            if (_report.Reconnect != null && _report.Reconnect.Exhausted && !HasProblem)
            {
                Notices.Add(new NoticeViewModel(_loc.Get(TextKeys.Connection_ReconnectExhausted), NoticeSeverity.Error, NoticeKind.Other));
            }
            if (_report.Reconnect != null && _report.Reconnect.WaitingForNetwork)
            {
                Notices.Add(new NoticeViewModel(_loc.Get(TextKeys.Connection_WaitingForNetwork), NoticeSeverity.Warning, NoticeKind.Other));
            }
        }

        // --------------------------------------------------------------- problem

        /// <summary>True when the attempt ended without reaching an outcome — the connection is not
        /// usable and the user has something to act on. A cancellation the user asked for is not one.</summary>
        public bool HasProblem
        {
            get
            {
                // The local service-not-running flag counts as a problem whatever the report says.
                if (_serviceNotRunning) { return true; }
                return _report.State == ConnectionState.Failed
                    && _report.LastFailure != null
                    && !IsCancellation(_report.LastFailure.CodeName);
            }
        }

        public ConnectionProblem Problem
        {
            get
            {
                if (_serviceNotRunning) { return ConnectionProblem.ServiceNotRunning; }
                if (_report.LastFailure == null) { return ConnectionProblem.Unknown; }
                // The failure carries its classification as a raw int.
                int raw = _report.LastFailure.Problem;
                // Numbers the service sends that this enum does not define fall back to
                // Unknown instead of casting to an unnamed value.
                return Enum.IsDefined(typeof(ConnectionProblem), raw)
                    ? (ConnectionProblem)raw
                    : ConnectionProblem.Unknown;
            }
        }

        public string ProblemTitle
        {
            get
            {
                if (!HasProblem) { return string.Empty; }
                // The key comes from the enum name, for example "Problem_ServiceNotRunning", with
                // Problem_Unknown as the alternative key.
                return _loc.Get("Problem_" + Problem, "Problem_Unknown");
            }
        }

        public string ProblemDetail
        {
            get
            {
                // A service-not-running problem has no service error code, so its detail line
                // stays empty.
                if (!HasProblem || _serviceNotRunning || _report.LastFailure == null) { return string.Empty; }
                return _loc.Get(TextKeys.Error(_report.LastFailure.CodeName), TextKeys.Error_Unexpected);
            }
        }

        public string ProblemRemedy
        {
            get
            {
                if (!HasProblem) { return string.Empty; }
                // No code-specific key is tried when the service is unreachable or there is no
                // failure record.
                string key = _serviceNotRunning || _report.LastFailure == null
                    ? null
                    : TextKeys.Remedy(_report.LastFailure.CodeName);
                // Has is checked first so a code without its own remedy falls through to the
                // classification text, such as "Problem_ServiceNotRunning_Remedy".
                if (key != null && _loc.Has(key)) { return _loc.Get(key); }
                // A code without its own remedy still has a classification's.
                return _loc.Get("Problem_" + Problem + "_Remedy", "Problem_Unknown_Remedy");
            }
        }

        /// <summary>The error number, in the form support is written in. Empty when there
        /// is no problem, so the caption collapses with the rest of the panel.</summary>
        public string ProblemCode
        {
            get
            {
                if (!HasProblem) { return string.Empty; }
                // An unreachable service uses the code of ErrorInfo.Unavailable(). A failure with
                // Code 1234 would give "HS-E1234", and invariant formatting keeps the text the
                // same in every culture.
                int code = _serviceNotRunning || _report.LastFailure == null
                    ? ErrorInfo.Unavailable().Code
                    : _report.LastFailure.Code;
                return "HS-E" + code.ToString(CultureInfo.InvariantCulture);
            }
        }

        private string _copyFeedback;
        private bool _copying;
        private AsyncCommand _copyDetails;

        public string CopyFeedback { get { return _copyFeedback; } }

        public AsyncCommand CopyDetails
        {
            get
            {
                // Created on first use. It can run only while a problem is shown and no copy is
                // already in progress.
                return _copyDetails ?? (_copyDetails = new AsyncCommand(CopyDetailsAsync,
                    () => HasProblem && !_copying));
            }
        }

        /// <summary>Replaceable so a test does not touch the real clipboard.</summary>
        public Action<string> CopyToClipboard { get; set; }

        /// <summary>The service could not be reached, so the window says so rather than spinning
        /// forever.</summary>
        public void ShowServiceNotRunning()
        {
            // The report is left untouched; the next Apply clears this flag again.
            _serviceNotRunning = true;
            RaiseProblem();
        }

        public void ClearLocalProblem()
        {
            // Does nothing when the flag is already clear, avoiding redundant notifications.
            if (!_serviceNotRunning) { return; }
            _serviceNotRunning = false;
            RaiseProblem();
        }

        private async Task CopyDetailsAsync()
        {
            // Set before the await so the command is disabled while the service call is
            // outstanding, which prevents overlapping copies.
            _copying = true;
            CopyDetails.RaiseCanExecuteChanged();
            try
            {
                string text;
                // When the service is unreachable, the call is skipped and local text is built
                // instead.
                if (_serviceNotRunning)
                {
                    text = LocalDetails();
                }
                else
                {
                    ServiceCallResult<ConnectionDetailsResponse> response =
                        await _channel.CallAsync<ConnectionDetailsResponse>("connection.details").ConfigureAwait(true);
                    // A failed call, a missing value or null text all fall back to the locally
                    // built report.
                    text = response.Succeeded && response.Value != null && response.Value.Text != null
                        ? response.Value.Text
                        : LocalDetails();
                }

                // CopyToClipboard is null unless assigned, in which case nothing is copied and no
                // feedback appears.
                Action<string> copy = CopyToClipboard;
                if (copy != null)
                {
                    copy(text);
                    SetCopyFeedback(_loc.Get(TextKeys.Problem_Copied));
                }
            }
            finally
            {
                // Runs even if the service call throws, so the command is always re-enabled.
                _copying = false;
                CopyDetails.RaiseCanExecuteChanged();
            }
        }

        /// <summary>The report, built in this application when the service cannot supply one.</summary>
        private string LocalDetails()
        {
            var builder = new StringBuilder();
            builder.AppendLine("Brinoto connection details");
            // Labelled UTC, which matches the default clock; an injected clock should return UTC
            // as well.
            builder.AppendLine("Created: " + _now().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC");
            builder.AppendLine("Application: " + typeof(ConnectionViewModel).Assembly.GetName().Version);
            builder.AppendLine("Windows: " + Environment.OSVersion.Version);
            // Uses the same Problem and ProblemCode values the panel shows, so the copied text
            // matches the window.
            builder.AppendLine("Problem: " + Problem + " (" + ProblemCode + ")");
            if (_serviceNotRunning)
            {
                builder.AppendLine("The Brinoto service could not be reached from this window.");
            }
            return builder.ToString();
        }

        private void SetCopyFeedback(string text)
        {
            _copyFeedback = text;
            Raise("CopyFeedback");
        }

        private void RaiseProblem()
        {
            // Stale "copied" feedback is cleared once no problem remains, so it does not reappear
            // with the next problem.
            if (!HasProblem) { _copyFeedback = null; }
            RaiseAll("HasProblem", "Problem", "ProblemTitle", "ProblemDetail", "ProblemRemedy", "ProblemCode",
                     "CopyFeedback", "DetailText");
            CopyDetails.RaiseCanExecuteChanged();
        }

        private static bool IsCancellation(string codeName)
        {
            // Only this exact code name, compared ordinally, counts as a user cancellation; any
            // other failure code is a problem.
            return string.Equals(codeName, "OperationCancelled", StringComparison.Ordinal);
        }

        // ------------------------------------------------------------------ test

        private bool _testing;
        private string _testResultText;
        private bool? _testSucceeded;
        /// <summary>
        /// Records the attempt the test was started on, so ForgetStaleTest can tell whether the
        /// current connection is still that one.
        /// </summary>
        private string _testedAttemptId;
        private AsyncCommand _testConnection;

        public AsyncCommand TestConnection
        {
            // Created on first use; RaiseTest keeps its can-execute state in step with CanTest.
            get { return _testConnection ?? (_testConnection = new AsyncCommand(TestConnectionAsync, () => CanTest)); }
        }

        /// <summary>What to test against when the caller has somewhere specific in mind. Null, or
        /// leaving this unassigned, lets the service use its defaults.</summary>
        public Func<ConnectionTestRequest> TestTargetProvider { get; set; }

        public bool IsTesting { get { return _testing; } }

        public bool CanTest { get { return IsOnline && !_testing; } }

        public string TestResultText { get { return _testResultText; } }

        public bool? TestSucceeded { get { return _testSucceeded; } }

        private async Task TestConnectionAsync()
        {
            // Running text, a cleared outcome and the attempt id are all set and raised before the
            // call, so the view shows progress at once.
            _testing = true;
            _testResultText = _loc.Get(TextKeys.Test_Running);
            _testSucceeded = null;
            _testedAttemptId = _report.AttemptId;
            RaiseTest();

            try
            {
                Func<ConnectionTestRequest> target = TestTargetProvider;
                // With no provider assigned, a default request is sent.
                ConnectionTestRequest request = target == null ? new ConnectionTestRequest() : target();
                // The call allows 20 seconds.
                ServiceCallResult<ConnectionTestResponse> response = await _channel.CallAsync<ConnectionTestResponse>(
                    "connection.test", request, TimeSpan.FromSeconds(20)).ConfigureAwait(true);

                // This branch covers the call itself failing. When Error is null, null is passed
                // to TextKeys.Error with Error_Unexpected as the alternative key; the return still
                // runs the finally block.
                if (!response.Succeeded || response.Value == null)
                {
                    _testSucceeded = false;
                    _testResultText = _loc.Format(TextKeys.Test_Failed,
                        _loc.Get(TextKeys.Error(response.Error == null ? null : response.Error.CodeName), TextKeys.Error_Unexpected));
                    return;
                }

                // Here the call succeeded and the service reports the test's own outcome.
                _testSucceeded = response.Value.Succeeded;
                _testResultText = DescribeTest(response.Value);
            }
            finally
            {
                _testing = false;
                RaiseTest();
            }
        }

        private string DescribeTest(ConnectionTestResponse response)
        {
            // Success text needs both Succeeded and a timing; a success without Milliseconds falls
            // through to the failure wording below.
            if (response.Succeeded && response.Milliseconds.HasValue)
            {
                string text = _loc.Format(TextKeys.Test_Success,
                    response.Milliseconds.Value.ToString("0", CultureInfo.InvariantCulture));
                // The exit address is appended only when present, with the country included when
                // one is given.
                if (!string.IsNullOrEmpty(response.ExitAddress))
                {
                    text += "  ·  " + (string.IsNullOrEmpty(response.ExitCountry)
                        ? _loc.Format(TextKeys.Test_Exit, response.ExitAddress)
                        : _loc.Format(TextKeys.Test_ExitCountry, response.ExitAddress, response.ExitCountry));
                }
                return text;
            }
            // A timeout has a better sentence than the general failed-test text.
            if (string.Equals(response.FailureCodeName, "ConnectionTestTimedOut", StringComparison.Ordinal))
            {
                // TimeoutSeconds also gets invariant whole-number formatting.
                return _loc.Format(TextKeys.Test_Timeout, response.TimeoutSeconds.ToString("0", CultureInfo.InvariantCulture));
            }
            return _loc.Format(TextKeys.Test_Failed,
                _loc.Get(TextKeys.Error(response.FailureCodeName), TextKeys.Error_Unexpected));
        }

        private void ForgetStaleTest()
        {
            // A connection that is no longer this one makes its result misleading, not wrong.
            if (_testResultText == null || _testing) { return; }
            // A result survives only while online on the same AttemptId. A reconnect that brings a
            // new AttemptId, or dropping offline, clears it.
            if (!IsOnline || !string.Equals(_report.AttemptId, _testedAttemptId, StringComparison.Ordinal))
            {
                _testResultText = null;
                _testSucceeded = null;
                RaiseTest();
            }
        }

        private void RaiseTest()
        {
            RaiseAll("IsTesting", "CanTest", "TestResultText", "TestSucceeded");
            TestConnection.RaiseCanExecuteChanged();
        }

        // ----------------------------------------------------------------- misc

        private static ConnectionStatusReport Nothing()
        {
            // StateName is set from the enum name so it agrees with State.
            return new ConnectionStatusReport { State = ConnectionState.Disconnected, StateName = ConnectionState.Disconnected.ToString() };
        }

        /// <summary>The properties derived from the report.</summary>
        internal IList<string> DerivedProperties()
        {
            // A fixed list of seven text properties, a subset of the names RaiseState raises.
            return new List<string>
            {
                "StateText", "DetailText", "PrimaryText",
                "SentText", "ReceivedText", "LatencyText", "UptimeText"
            };
        }
    }

    /// <summary>One line of connection diagnostics. <see cref="IsTechnical"/> lines are the engine
    /// and profile details a properties page keeps apart from the plain summary.</summary>
    public sealed class DiagnosticLine
    {
        /// <summary>
        /// All three values are set once here; technical defaults to false, so a plain summary line
        /// needs only label and value.
        /// </summary>
        public DiagnosticLine(string label, string value, bool technical = false)
        {
            Label = label;
            Value = value;
            IsTechnical = technical;
        }

        public string Label { get; private set; }

        public string Value { get; private set; }

        public bool IsTechnical { get; private set; }
    }
}
