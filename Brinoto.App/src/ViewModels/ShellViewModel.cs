/*
 * Runs the shell window. It builds the child view models and wires their events to each other and
 * to the service channel. It exposes page navigation, link state, tray state and a notice line.
 * Connection status arrives two ways. Pushed "connection" events are posted through the dispatcher
 * and applied at once. The window's timer calls PumpAsync, which reloads profiles or polls
 * "connection.status" when a stale flag is set or a connection is online or busy. A generation
 * counter, bumped by each connect and disconnect, makes a poll that began earlier drop its answer.
 * Until InitializeAsync has run, both stale flags stay set and no automatic update check is
 * scheduled.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Contracts;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;
using Brinoto.App.Presentation;
using Brinoto.App.Services;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;

namespace Brinoto.App.ViewModels
{
    /// <summary>
    /// Everything the shell window shows.
    ///
    /// The view model owns a pump that refreshes the connection status while the
    /// window is open. Pushed connection events normally arrive first; status refresh
    /// remains the recovery path for stale events.
    /// </summary>
    public sealed class ShellViewModel : ObservableObject, IDisposable
    {
        /// <summary>How long after start-up the first automatic update check waits.</summary>
        public static readonly TimeSpan FirstUpdateCheckDelay = TimeSpan.FromSeconds(45);
        /// <summary>
        /// Gap between automatic update checks after the first one. The next due time is set from
        /// the moment a check starts.
        /// </summary>
        public static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);

        /// <summary>
        /// Used for every service call and for link and service events; both subscriptions are
        /// removed in Dispose.
        /// </summary>
        private readonly IServiceChannel _channel;
        private readonly IUiSettingsStore _store;
        /// <summary>
        /// The same instance is handed to SettingsViewModel; SelectedProfileId, Language and
        /// Notifications are read from it here.
        /// </summary>
        private readonly UiSettings _settings;
        private readonly Loc _loc;
        /// <summary>
        /// Channel events are posted through this so they reach the view models on the UI context;
        /// ImmediateDispatcher is used when none is given.
        /// </summary>
        private readonly IUiDispatcher _dispatcher;

        private ShellPage _page;
        private string _noticeText = string.Empty;
        /// <summary>
        /// Supplied by the window. While it is null, ConfirmedAsync answers false, so no removal
        /// goes ahead.
        /// </summary>
        private Func<string, string, Task<bool>> _confirmAsync;
        private NoticeSeverity _noticeSeverity;

        /// <summary>
        /// Bumped by ConnectSelectedAsync and DisconnectAsync. Example: a poll reads 4, the user
        /// presses Disconnect and the counter becomes 5, so the poll's answer is discarded because
        /// 4 is not 5.
        /// </summary>
        private int _generation;

        /// <summary>
        /// How long the Connect button waits for the service before concluding that it is not running.
        /// At first sign-in the service may still be starting.
        /// </summary>
        internal static TimeSpan ServiceWait = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Delay between RetryNow attempts while WaitForServiceAsync waits. With 20 s and 500 ms,
        /// that is about 40 rounds at most.
        /// </summary>
        internal static TimeSpan ServiceWaitPoll = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Null until InitializeAsync schedules the first check; while it is null,
        /// CheckForUpdatesIfDueAsync does nothing.
        /// </summary>
        private DateTime? _nextUpdateCheck;

        /// <summary>
        /// Ints rather than bools so Interlocked.Exchange can read and clear them in one step.
        /// OnServiceEvent sets them without going through the dispatcher.
        /// </summary>
        private int _statusStale = 1;
        private int _profilesStale = 1;

        /// <summary>
        /// Link state seen by the previous ApplyLinkState; it lets that method detect the move into
        /// Connected.
        /// </summary>
        private ServiceLinkState _lastLink;
        private bool _disposed;

        public ShellViewModel(
            IServiceChannel channel,
            IUiSettingsStore store,
            UiSettings settings,
            Loc loc,
            IUiDispatcher dispatcher = null)
        {
            // Every dependency except the dispatcher is required.
            if (channel == null) { throw new ArgumentNullException(nameof(channel)); }
            if (store == null) { throw new ArgumentNullException(nameof(store)); }
            if (settings == null) { throw new ArgumentNullException(nameof(settings)); }
            if (loc == null) { throw new ArgumentNullException(nameof(loc)); }

            _channel = channel;
            _store = store;
            _settings = settings;
            _loc = loc;
            _dispatcher = dispatcher ?? new ImmediateDispatcher();

            // Profiles takes the Subscriptions instance, so Subscriptions must exist first. All
            // children share this channel and Loc.
            Connection = new ConnectionViewModel(channel, loc);
            Subscriptions = new SubscriptionsViewModel(channel, loc);
            Profiles = new ProfilesViewModel(channel, loc, Subscriptions);
            Settings = new SettingsViewModel(settings, store, loc, channel);
            Diagnostics = new DiagnosticsViewModel(channel, loc);
            About = new AboutViewModel(loc);
            Update = new UpdateViewModel(channel, loc);
            Update.PropertyChanged += OnUpdateChanged;
            Update.InstallStarted += OnInstallStarted;

            // The panel's connect and disconnect buttons route back here so that the service wait
            // and the generation counter apply to them.
            Connection.ConnectRequestedAsync = ConnectSelectedAsync;
            Connection.DisconnectRequestedAsync = StopAsync;
            Connection.TestTargetProvider = Settings.CurrentTestRequest;
            Connection.ServersRequested += delegate { Page = ShellPage.Servers; };

            // A server selection is remembered, whichever way it was made.
            Profiles.SelectionChanged += OnProfileSelected;

            // A failed list mutation reports through the notice line rather than being
            // allowed to escape an async command handler.
            Profiles.Notice += OnChildNotice;

            // The list's own command buttons ride in the row.
            Profiles.ConnectRequested += OnConnectRequestedFromList;
            Profiles.EditRequested += OnEditRequestedFromList;

            // Adding or refreshing a subscription changes the server list.
            Subscriptions.ProfilesChanged += OnSubscriptionChangedProfiles;

            Settings.LanguageChanged += OnLanguageChanged;
            _channel.LinkStateChanged += OnLinkStateChanged;
            _channel.ServiceEvent += OnServiceEvent;

            // Parameters that are not a ShellPage, including null, are ignored.
            Navigate = new RelayCommand(delegate (object parameter)
            {
                if (parameter is ShellPage)
                {
                    Page = (ShellPage)parameter;
                }
            });
            Retry = new RelayCommand(delegate { _channel.RetryNow(); });

            AddProfile = new RelayCommand(RequestAddProfile);
            // Both removals are enabled only while the matching list has a selection. After
            // confirmation, the work is left to the child's own Remove command.
            RemoveProfile = new AsyncCommand(
                RemoveSelectedProfileAsync,
                delegate { return Profiles.Selected != null; },
                null);
            RemoveSubscription = new AsyncCommand(
                RemoveSelectedSubscriptionAsync,
                delegate { return Subscriptions.Selected != null; },
                null);
        }

        /// <summary>Opens the add-server dialog. The window asks the user which kind and shows it.</summary>
        public RelayCommand AddProfile { get; private set; }

        /// <summary>Confirms, then removes the selected server. Async because of the confirmation.</summary>
        public AsyncCommand RemoveProfile { get; private set; }

        /// <summary>Confirms, then removes the selected subscription.</summary>
        public AsyncCommand RemoveSubscription { get; private set; }

        /// <summary>Raised by <see cref="AddProfile"/>; the window asks what to add and shows the dialog.</summary>
        public event EventHandler AddProfileRequested;

        /// <summary>
        /// Forwards the profile id from Profiles.EditRequested unchanged.
        /// </summary>
        public event EventHandler<string> EditProfileRequested;

        /// <summary>Raised when adding a <em>subscription</em> is asked for explicitly.</summary>
        public event EventHandler AddSubscriptionRequested;

        /// <summary>Asks the host window to add a subscription.</summary>
        public void RequestAddSubscription()
        {
            // The handler is copied first so a listener removed between the check and the call
            // cannot cause a null call.
            var handler = AddSubscriptionRequested;
            if (handler != null) { handler(this, EventArgs.Empty); }
        }

        /// <summary>
        /// The setter pushes the same callback into Profiles and Diagnostics. It gets a localized
        /// title and body, and true means go ahead.
        /// </summary>
        public Func<string, string, Task<bool>> ConfirmAsync
        {
            get { return _confirmAsync; }
            set
            {
                _confirmAsync = value;
                Profiles.ConfirmAsync = value;
                Diagnostics.ConfirmAsync = value;
            }
        }

        public string NoticeText { get { return _noticeText; } }
        public NoticeSeverity NoticeSeverity { get { return _noticeSeverity; } }

        /// <summary>
        /// Only the text is emptied; NoticeSeverity keeps its value but is raised along with it.
        /// </summary>
        public void ClearNotice()
        {
            _noticeText = string.Empty;
            RaiseAll("NoticeText", "NoticeSeverity");
        }

        private void RequestAddProfile()
        {
            var handler = AddProfileRequested;
            if (handler != null) { handler(this, EventArgs.Empty); }
        }

        /// <summary>
        /// The selection is checked before the dialog is shown. ConfigureAwait(true) brings the
        /// child command back onto the captured context.
        /// </summary>
        private async Task RemoveSelectedProfileAsync()
        {
            if (Profiles.Selected == null) { return; }
            if (!await ConfirmedAsync("Profiles_ConfirmRemove", "Profiles_ConfirmRemoveBody")
                .ConfigureAwait(true)) { return; }
            Profiles.Remove.Execute(null);
        }

        private async Task RemoveSelectedSubscriptionAsync()
        {
            if (Subscriptions.Selected == null) { return; }
            if (!await ConfirmedAsync("Subscription_ConfirmRemove", "Subscription_ConfirmRemoveBody")
                .ConfigureAwait(true)) { return; }
            Subscriptions.Remove.Execute(null);
        }

        /// <summary>
        /// The keys are localized here, so callers pass resource keys, not text.
        /// </summary>
        private Task<bool> ConfirmedAsync(string titleKey, string bodyKey)
        {
            var confirm = ConfirmAsync;
            return confirm == null
                ? Task.FromResult(false)
                : confirm(_loc.Get(titleKey), _loc.Get(bodyKey));
        }

        public IServiceChannel Channel { get { return _channel; } }
        public ConnectionViewModel Connection { get; private set; }
        public ProfilesViewModel Profiles { get; private set; }
        public SubscriptionsViewModel Subscriptions { get; private set; }
        public SettingsViewModel Settings { get; private set; }
        public DiagnosticsViewModel Diagnostics { get; private set; }
        public AboutViewModel About { get; private set; }
        public UpdateViewModel Update { get; private set; }

        /// <summary>Whether the navigation entry shows the small "update available" dot.</summary>
        public bool ShowUpdateBadge { get { return Update.ShowBadge; } }

        /// <summary>Raised when the installer takes the application out of the way.</summary>
        public event EventHandler CloseRequested;

        public RelayCommand Navigate { get; private set; }
        public RelayCommand Retry { get; private set; }

        public event EventHandler<NoticeViewModel> Notice;
        public event EventHandler<NoticeViewModel> Notification;

        /// <summary>Which page the main area is showing. Never more than one at a time.</summary>
        public ShellPage Page
        {
            // leaving is captured before Set overwrites _page. Set returns false for the same
            // page, so choosing the current page again neither cancels measurements nor raises the
            // Is* properties.
            get { return _page; }
            set
            {
                var leaving = _page;
                if (!Set(ref _page, value)) { return; }
                // Server measurements only matter while the Servers page is shown.
                if (leaving == ShellPage.Servers) { Profiles.CancelMeasurements(); }
                _settings.SelectedProfileId = _settings.SelectedProfileId;
                RaiseAll("IsHome", "IsServers", "IsSettings", "IsDiagnostics", "IsAbout");
            }
        }

        public bool IsHome { get { return _page == ShellPage.Home; } }
        public bool IsServers { get { return _page == ShellPage.Servers; } }
        public bool IsSettings { get { return _page == ShellPage.Settings; } }
        public bool IsDiagnostics { get { return _page == ShellPage.Diagnostics; } }
        public bool IsAbout { get { return _page == ShellPage.About; } }

        /// <summary>
        /// The link properties read the channel's live state on every get; ApplyLinkState raises
        /// them all together.
        /// </summary>
        public ServiceLinkState LinkState { get { return _channel.LinkState; } }
        public bool IsLinked { get { return _channel.LinkState == ServiceLinkState.Connected; } }
        public bool ShowLinkProblem
        {
            get
            {
                var state = _channel.LinkState;
                return state == ServiceLinkState.Unavailable || state == ServiceLinkState.Incompatible;
            }
        }
        /// <summary>
        /// The key is "Link_" plus the enum name, for example "Link_Unavailable".
        /// </summary>
        public string LinkText { get { return _loc.Get("Link_" + _channel.LinkState); } }
        public bool IsIncompatible { get { return _channel.LinkState == ServiceLinkState.Incompatible; } }

        /// <summary>What the tray icon currently shows.</summary>
        public TrayState Tray
        {
            get
            {
                // A link problem outranks the connection: a Connected panel with an Unavailable
                // link shows Problem. States not listed, such as Reconnecting, show Working.
                if (ShowLinkProblem) { return TrayState.Problem; }
                switch (Connection.State)
                {
                    case ConnectionState.Connected: return TrayState.Connected;
                    case ConnectionState.Degraded: return TrayState.Degraded;
                    case ConnectionState.Failed:
                    case ConnectionState.RecoveryRequired: return TrayState.Problem;
                    case ConnectionState.Disconnected: return TrayState.Disconnected;
                    default: return TrayState.Working;
                }
            }
        }

        /// <summary>Whether the tray icon shows the connected state.</summary>
        public bool TrayShowsConnected { get { return Tray == TrayState.Connected; } }

        public string TrayText
        {
            get
            {
                // While the link has a problem, the link text is shown instead of the connection
                // state text.
                return ShowLinkProblem
                    ? "Brinoto — " + LinkText
                    : "Brinoto — " + Connection.StateText;
            }
        }

        public async Task InitializeAsync()
        {
            // The language is applied first so items loaded below are worded in it. Subscriptions
            // load before profiles, and profiles before the status, so RefreshStatusAsync can find
            // the active profile with Profiles.Find.
            _loc.Use(_settings.Language);
            await Subscriptions.ReloadAsync().ConfigureAwait(true);
            await ReloadProfilesAsync().ConfigureAwait(true);
            await Settings.Dns.ReloadAsync().ConfigureAwait(true);
            await RefreshStatusAsync().ConfigureAwait(true);
            await Update.RefreshAsync().ConfigureAwait(true);
            Settings.SyncStartupFromWindows();
            // The first automatic update check waits a while after start-up.
            _nextUpdateCheck = DateTime.UtcNow + FirstUpdateCheckDelay;
            // Everything was just loaded, so both flags are cleared and the first pump does not
            // reload again.
            Interlocked.Exchange(ref _profilesStale, 0);
            Interlocked.Exchange(ref _statusStale, 0);
        }

        /// <summary>Called by the window's timer.</summary>
        public async Task PumpAsync()
        {
            // Nothing happens while the service is not linked. ApplyLinkState sets both flags when
            // the link returns, so the next pump catches up.
            if (!IsLinked) { return; }

            // Exchange reads and clears in one step, so an event that sets the flag during the
            // reload is kept for the next pump.
            if (Interlocked.Exchange(ref _profilesStale, 0) != 0)
            {
                await ReloadProfilesAsync().ConfigureAwait(true);
            }
            // The status is polled on every pump while a connection is online or busy; otherwise
            // the panel only ticks.
            if (Interlocked.Exchange(ref _statusStale, 0) != 0 || Connection.IsOnline || Connection.IsBusy)
            {
                await RefreshStatusAsync().ConfigureAwait(true);
            }
            else
            {
                Connection.Tick();
            }

            await CheckForUpdatesIfDueAsync().ConfigureAwait(true);
        }

        private async Task CheckForUpdatesIfDueAsync()
        {
            // The due time is moved forward before the await so a pump that overlaps this one does
            // not start a second check. Example: a pump one second past the due time sets the next
            // check to six hours after that pump.
            if (!Settings.AutomaticUpdateChecks || !_nextUpdateCheck.HasValue) { return; }
            var now = DateTime.UtcNow;
            if (now < _nextUpdateCheck.Value) { return; }
            _nextUpdateCheck = now + UpdateCheckInterval;
            await Update.CheckInBackgroundAsync().ConfigureAwait(true);
        }

        private void ApplyPushedStatus(ConnectionStatusReport report)
        {
            // This follows the same steps as RefreshStatusAsync, but through ApplyPushed and
            // without a generation check. The state is read first so AnnounceIfWorthIt can compare
            // the old and new states.
            var before = Connection.State;
            Connection.ApplyPushed(report);
            Diagnostics.Apply(report);
            var profile = Profiles.Find(report.ProfileId);
            if (profile != null) { Connection.SetActiveProfile(profile.Summary); }
            RaiseAll("Tray", "TrayText");
            AnnounceIfWorthIt(before, Connection.State);
        }

        public async Task RefreshStatusAsync()
        {
            // The generation is read before the call, so any connect or disconnect issued while
            // the call is pending makes IsCurrent false.
            var generation = Volatile.Read(ref _generation);
            var result = await _channel.CallAsync<ConnectionStatusReport>("connection.status").ConfigureAwait(true);
            // A failed call leaves the panel and diagnostics unchanged.
            if (!result.Succeeded) { return; }

            // A connect or a disconnect that was issued after this poll began must not be
            // overwritten by its stale answer.
            if (!IsCurrent(generation)) { return; }

            var before = Connection.State;
            Connection.Apply(result.Value);
            Diagnostics.Apply(result.Value);
            // SetActiveProfile is called only when the reported id matches a loaded profile.
            var profile = Profiles.Find(result.Value.ProfileId);
            if (profile != null) { Connection.SetActiveProfile(profile.Summary); }
            RaiseAll("Tray", "TrayText");
            AnnounceIfWorthIt(before, Connection.State);
        }

        public async Task ReloadProfilesAsync()
        {
            await Profiles.ReloadAsync().ConfigureAwait(true);

            // An existing selection survives the reload; only when there is none is the remembered
            // id used.
            if (Profiles.Selected == null)
            {
                Profiles.SelectById(_settings.SelectedProfileId);
            }

            Connection.SetSelection(Profiles.Selected == null ? null : Profiles.Selected.Summary);
        }

        public async Task ConnectSelectedAsync()
        {
            // With no selection, the user is sent to the Servers page. An unsupported server shows
            // its own compatibility text instead of connecting.
            var target = Profiles.Selected;
            if (target == null)
            {
                Say(_loc.Get("Connection_NoServerSelected"), NoticeSeverity.Warning);
                Page = ShellPage.Servers;
                return;
            }

            if (target.IsUnsupported)
            {
                Say(target.CompatibilityText, NoticeSeverity.Warning);
                return;
            }

            // The generation is taken before the service wait, so a disconnect during the wait or
            // the connect call invalidates this attempt's error reporting.
            var generation = NextGeneration();
            Connection.BeginConnectRequest();

            // Nothing problem-shaped is standing in the panel at the moment of a new press.
            Connection.ClearLocalProblem();

            ErrorInfo failure;
            try
            {
                // At first sign-in the service may still be starting, so the press waits for it.
                if (await WaitForServiceAsync().ConfigureAwait(true) == false)
                {
                    // Somebody else's attempt may have finished in the meantime.
                    if (IsCurrent(generation)) { Connection.ShowServiceNotRunning(); }
                    return;
                }

                // Connecting may take longer than the default call timeout.
                var call = await _channel.CallAsync<ConnectionStatusReport>(
                    "connection.connect",
                    new ConnectRequest { ProfileId = target.Id },
                    TimeSpan.FromMinutes(3)).ConfigureAwait(true);
                failure = call.Succeeded ? null : call.Error;
            }
            finally
            {
                // Immer aufheben: sonst bleibt der Schalter gesperrt.
                Connection.EndConnectRequest();
            }

            // The status is refreshed whether or not the call failed. Errors are reported only if
            // this attempt is still the latest one.
            MarkStatusStale();
            await RefreshStatusAsync().ConfigureAwait(true);

            if (failure == null || !IsCurrent(generation)) { return; }

            // An unreachable service means nothing was started; say so instead of
            // reporting a failed connection.
            if (failure.Code == ErrorInfo.Unavailable().Code)
            {
                Connection.ShowServiceNotRunning();
            }
            else if (!Connection.HasProblem)
            {
                // A general notice appears only if the panel shows no problem of its own. It uses
                // the text for the error's code name, with "Error_Unexpected" as the fallback.
                Say(
                    _loc.Get(TextKeys.Error(failure.CodeName), "Error_Unexpected"),
                    NoticeSeverity.Error);
            }
        }

        private async Task<bool> WaitForServiceAsync()
        {
            // A linked service returns at once. Otherwise each round retries the link, waits
            // ServiceWaitPoll and checks again until ServiceWait has passed.
            if (_channel.LinkState == ServiceLinkState.Connected) { return true; }

            var waited = Stopwatch.StartNew();
            while (waited.Elapsed < ServiceWait)
            {
                // Waiting longer will not turn an unusable service into a usable one.
                if (_channel.LinkState == ServiceLinkState.Incompatible) { return true; }

                _channel.RetryNow();
                await Task.Delay(ServiceWaitPoll).ConfigureAwait(true);
                if (_channel.LinkState == ServiceLinkState.Connected) { return true; }
            }

            return false;
        }

        public async Task StopAsync()
        {
            // StopAsync only adds the panel's stop-request state around DisconnectAsync; the
            // finally clears that state even if the call throws.
            Connection.BeginStopRequest();
            try { await DisconnectAsync().ConfigureAwait(true); }
            finally { Connection.EndStopRequest(); }
        }

        public async Task DisconnectAsync()
        {
            // Invalidate any poll that is in flight right now.
            NextGeneration();

            // The result is not inspected; the refresh that follows shows the outcome.
            await _channel.CallAsync<ConnectionStatusReport>("connection.disconnect").ConfigureAwait(true);
            MarkStatusStale();
            await RefreshStatusAsync().ConfigureAwait(true);
        }

        private int NextGeneration()
        {
            return Interlocked.Increment(ref _generation);
        }

        private bool IsCurrent(int generation)
        {
            return Volatile.Read(ref _generation) == generation;
        }

        public void RememberSelection()
        {
            // Null is saved when nothing is selected, and the store is written on every call.
            _settings.SelectedProfileId = Profiles.Selected == null ? null : Profiles.Selected.Id;
            _store.Save(_settings);
        }

        public void MarkStatusStale()
        {
            // The next PumpAsync will poll the service status.
            Interlocked.Exchange(ref _statusStale, 1);
        }

        /// <summary>Call after the active language has changed.</summary>
        public void Relocalize()
        {
            Connection.Relocalize();
            Profiles.Relocalize();
            Subscriptions.Relocalize();
            Settings.Relocalize();
            Diagnostics.Relocalize();
            About.Relocalize();
            Update.Relocalize();
            RaiseAll("LinkText", "TrayText");
        }

        public void Dispose()
        {
            // A second Dispose returns early. Pending measurements are cancelled as the last step.
            if (_disposed) { return; }
            _disposed = true;
            _channel.LinkStateChanged -= OnLinkStateChanged;
            _channel.ServiceEvent -= OnServiceEvent;
            Update.PropertyChanged -= OnUpdateChanged;
            Update.InstallStarted -= OnInstallStarted;
            Profiles.SelectionChanged -= OnProfileSelected;
            Profiles.Notice -= OnChildNotice;
            Subscriptions.ProfilesChanged -= OnSubscriptionChangedProfiles;
            Settings.LanguageChanged -= OnLanguageChanged;
            Profiles.CancelMeasurements();
        }

        private void OnLinkStateChanged(object sender, EventArgs e)
        {
            // Link events are posted instead of being handled inline so that property changes are
            // raised on the dispatcher's context.
            _dispatcher.Post(ApplyLinkState);
        }

        // Always runs on the UI thread, either through the dispatcher or directly.
        private void ApplyLinkState()
        {
            var state = _channel.LinkState;
            RaiseAll("LinkState", "IsLinked", "ShowLinkProblem", "LinkText",
                "IsIncompatible", "Tray", "TrayText");
            // Buttons that are inert while the service is not there wake up when it is.
            Connection.Apply(Connection.Report);

            // Only a move into Connected from another state sets the flags; staying Connected does
            // not.
            if (state == ServiceLinkState.Connected && _lastLink != ServiceLinkState.Connected)
            {
                // The reconnected service may have new profiles or a different status.
                Interlocked.Exchange(ref _profilesStale, 1);
                MarkStatusStale();
            }
            _lastLink = state;
        }

        private void OnServiceEvent(object sender, ServiceEventArgs e)
        {
            // Profile changes only set a flag; the next pump reloads the list.
            if (string.Equals(e.Topic, "profiles", StringComparison.Ordinal))
            {
                Interlocked.Exchange(ref _profilesStale, 1);
                return;
            }

            if (string.Equals(e.Topic, "update", StringComparison.Ordinal))
            {
                // An update payload that cannot be read is ignored.
                var pushed = IpcJson.TryDeserialize<UpdateStatusPayload>(e.Payload);
                if (pushed != null)
                {
                    _dispatcher.Post(delegate { ApplyUpdateStatus(pushed); });
                }
                return;
            }

            if (string.Equals(e.Topic, "connection", StringComparison.Ordinal))
            {
                // A connection payload that cannot be read falls through to MarkStatusStale. That
                // also happens for any other topic, so the next pump polls instead.
                var pushed = ConnectionEventReader.ReadStatus(e.Payload);
                if (pushed != null)
                {
                    _dispatcher.Post(delegate { ApplyPushedStatus(pushed); });
                    return;
                }
            }

            MarkStatusStale();
        }

        private void ApplyUpdateStatus(UpdateStatusPayload status)
        {
            Update.Apply(status);
        }

        private void OnUpdateChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only ShowBadge changes are forwarded, as ShowUpdateBadge.
            if (string.Equals(e.PropertyName, "ShowBadge", StringComparison.Ordinal))
            {
                Raise("ShowUpdateBadge");
            }
        }

        private void OnInstallStarted(object sender, EventArgs e)
        {
            // The installer starting is passed on as a request to close the window.
            var handler = CloseRequested;
            if (handler != null) { handler(this, EventArgs.Empty); }
        }

        private void OnProfileSelected(object sender, EventArgs e)
        {
            // The panel is updated first, then the choice is saved to the store.
            Connection.SetSelection(Profiles.Selected == null ? null : Profiles.Selected.Summary);
            RememberSelection();
        }

        private void OnChildNotice(object sender, NoticeViewModel notice)
        {
            Say(notice.Text, notice.Severity);
        }

        /// <summary>
        /// This is async void because it is an event handler. It switches to Home, then connects
        /// whatever Profiles has selected.
        /// </summary>
        private async void OnConnectRequestedFromList(object sender, string profileId)
        {
            // Connecting is shown on the Home page.
            Page = ShellPage.Home;
            await ConnectSelectedAsync().ConfigureAwait(true);
        }

        private void OnEditRequestedFromList(object sender, string profileId)
        {
            var handler = EditProfileRequested;
            if (handler != null) { handler(this, profileId); }
        }

        /// <summary>
        /// This is async void because it is an event handler. The reload keeps the selection if one
        /// exists.
        /// </summary>
        private async void OnSubscriptionChangedProfiles(object sender, EventArgs e)
        {
            // Adding or refreshing a subscription changes the server list, so the open
            // Servers page would otherwise keep its old one.
            await ReloadProfilesAsync().ConfigureAwait(true);
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            Relocalize();
        }

        /// <summary>
        /// Tells the user once when a connection comes up or drops.
        /// </summary>
        private void AnnounceIfWorthIt(ConnectionState previous, ConnectionState now)
        {
            // Nothing is announced if the state did not change, notifications are off, or no one
            // listens.
            if (previous == now || !_settings.Notifications) { return; }
            var handler = Notification;
            if (handler == null) { return; }

            // Connected and Degraded both count as up. Reconnecting to Connected announces;
            // Degraded to Connected does not.
            if (now == ConnectionState.Connected || now == ConnectionState.Degraded)
            {
                if (previous != ConnectionState.Connected && previous != ConnectionState.Degraded)
                {
                    handler(this, new NoticeViewModel(
                        _loc.Get("Notify_Connected"), NoticeSeverity.Information, NoticeKind.Connected));
                }
            }
            else if (now == ConnectionState.Failed)
            {
                // Only a fall into Failed from an up state is a drop. Reaching Disconnected after a
                // disconnect is not announced.
                var wasUp = previous == ConnectionState.Connected
                    || previous == ConnectionState.Degraded
                    || previous == ConnectionState.Reconnecting;
                if (wasUp)
                {
                    handler(this, new NoticeViewModel(
                        _loc.Get("Notify_Dropped"), NoticeSeverity.Error, NoticeKind.Dropped));
                }
            }
        }

        public void Say(string text, NoticeSeverity severity)
        {
            // Null or empty text is ignored and the previous notice stays. Otherwise the line is
            // updated and Notice is raised with NoticeKind.Other.
            if (string.IsNullOrEmpty(text)) { return; }
            _noticeText = text;
            _noticeSeverity = severity;
            RaiseAll("NoticeText", "NoticeSeverity");
            var handler = Notice;
            if (handler != null) { handler(this, new NoticeViewModel(text, severity, NoticeKind.Other)); }
        }
    }
}
