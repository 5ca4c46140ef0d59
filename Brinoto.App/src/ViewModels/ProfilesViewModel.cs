using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;
using Brinoto.App.Services;
using Brinoto.Contracts.Messages;

namespace Brinoto.App.ViewModels
{
    /// <summary>
    /// One row in the Servers list. It wraps the summary the engine sent and owns the state
    /// that belongs on the row and nowhere else: whether this is the selected server, and
    /// whether its latency is being measured right now.
    ///
    /// The summary is replaced by the engine rather than mutated, so the row is assigned
    /// whatever the engine returns. Everything the page shows is a read-only projection of
    /// that, which is why the list needs no other place where the truth lives.
    /// </summary>
    public sealed class ProfileItemViewModel : ObservableObject
    {
        private readonly Loc _loc;
        private ProfileSummary _summary;
        private bool _isSelected;
        private bool _isMeasuring;
        private string _measurementProblem = string.Empty;

        public ProfileItemViewModel(ProfileSummary summary, Loc loc)
        {
            if (summary == null) throw new ArgumentNullException(nameof(summary));
            if (loc == null) throw new ArgumentNullException(nameof(loc));

            _summary = summary;
            _loc = loc;
        }

        /// <summary>
        /// The summary the engine sent for this row.
        /// </summary>
        public ProfileSummary Summary { get { return _summary; } }

        public string Id { get { return _summary.Id ?? string.Empty; } }

        /// <summary>
        /// The name, or "Unnamed server" when the engine has nothing to offer. The page
        /// never invents a hostname to put here; a name is whatever someone chose to call
        /// the server, and a choice that is not there is shown as its absence.
        /// </summary>
        public string Name
        {
            get { return Presentation.DisplayText.SanitizeOr(_summary.DisplayName, _loc.Get("Server_Unnamed")); }
        }

        public string Protocol { get { return Presentation.DisplayText.SanitizeOr(_summary.Protocol, string.Empty); } }

        /// <summary>
        /// The server in a form someone can recognise, as the engine labels it. Which field
        /// that comes from is the engine's business, so the row does not pick one to display.
        /// </summary>
        public string Server { get { return Presentation.DisplayText.SanitizeOr(_summary.ServerLabel, string.Empty); } }

        /// <summary>
        /// The transport and security together, because that pair is what says how the link
        /// looks from the outside.
        /// </summary>
        public string Shape
        {
            get
            {
                // A missing part shows as "?", so a server with transport "tcp" and no security
                // reads "tcp · ?".
                return string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0} · {1}",
                    Presentation.DisplayText.SanitizeOr(_summary.Transport, "?"),
                    Presentation.DisplayText.SanitizeOr(_summary.Security, "?"));
            }
        }

        public ProfileCompatibility Compatibility { get { return _summary.Compatibility; } }

        /// <summary>
        /// A server the engine could not use. The row still appears, because a server that
        /// vanishes from the list without explanation looks broken, and the point of showing
        /// it is that someone can remove it.
        /// </summary>
        public bool IsUnsupported { get { return _summary.Compatibility == ProfileCompatibility.Unsupported; } }

        /// <summary>
        /// Usable, but the engine noticed something worth saying.
        /// </summary>
        public bool HasWarning { get { return _summary.Compatibility == ProfileCompatibility.SupportedWithWarning; } }

        public string CompatibilityText
        {
            get
            {
                if (_summary.Compatibility == ProfileCompatibility.Supported) return string.Empty;
                // A supported row shows no text. Otherwise the text for the specific reason is
                // looked up, with the text for the compatibility level as the fallback.
                return _loc.Get(TextKeys.Compatibility(_summary.CompatibilityReason), TextKeys.Compatibility(_summary.Compatibility));
            }
        }

        /// <summary>
        /// How long the last round trip took, or the text for no measurement when there is
        /// no number.
        /// </summary>
        public string LatencyText { get { return Quantities.Milliseconds(_summary.LatencyMilliseconds, _loc); } }

        public bool HasLatency { get { return _summary.LatencyMilliseconds.HasValue; } }

        internal double LatencyOrder
        {
            // Unmeasured rows get double.MaxValue, so a latency sort puts them after every
            // measured one. For example, 80 ms comes first, then 250 ms, then every server never
            // measured, with ties broken by name.
            get { return _summary.LatencyMilliseconds.HasValue ? _summary.LatencyMilliseconds.Value : double.MaxValue; }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { Set(ref _isSelected, value, nameof(IsSelected)); }
        }

        /// <summary>
        /// True while this row's latency is being measured. Starting a measurement clears
        /// whatever problem the last one reported.
        /// </summary>
        public bool IsMeasuring
        {
            get { return _isMeasuring; }
            // Only a real change does anything. Entering measuring clears the last failure, so the
            // measuring state is not drawn beside an old problem. ShowsLatency depends on both
            // flags, so it is raised on every change.
            set { if (Set(ref _isMeasuring, value, nameof(IsMeasuring))) { if (value) ClearMeasurementProblem(); Raise(nameof(ShowsLatency)); } }
        }

        public string MeasurementProblem { get { return _measurementProblem; } }

        /// <summary>
        /// True when the last attempt to measure this one failed. Kept off the number so that
        /// "could not be measured" and "has never been measured" read differently.
        /// </summary>
        public bool HasMeasurementProblem { get { return _measurementProblem.Length > 0; } }

        public bool ShowsLatency { get { return !_isMeasuring && !HasMeasurementProblem; } }

        public void SetMeasurementProblem(string reason)
        {
            // A null reason is stored as empty, which counts as no problem, so
            // HasMeasurementProblem stays false.
            _measurementProblem = reason ?? string.Empty;
            RaiseAll(nameof(MeasurementProblem), nameof(HasMeasurementProblem), nameof(ShowsLatency));
        }

        public void ClearMeasurementProblem()
        {
            // Returns before raising anything when there is nothing to clear, so starting a
            // measurement on a clean row sends no extra notices.
            if (_measurementProblem.Length == 0) return;
            _measurementProblem = string.Empty;
            RaiseAll(nameof(MeasurementProblem), nameof(HasMeasurementProblem), nameof(ShowsLatency));
        }

        /// <summary>
        /// True when the server came from a subscription rather than someone entering it.
        /// </summary>
        public bool FromSubscription { get { return !string.IsNullOrEmpty(_summary.SubscriptionId); } }

        public string SubscriptionId { get { return _summary.SubscriptionId; } }

        /// <summary>
        /// The list that owns this row. Set when the row joins the list rather than at
        /// construction, because the list is what makes the row in the first place.
        /// </summary>
        public ProfilesViewModel Owner { get; set; }

        public void Update(ProfileSummary summary)
        {
            if (summary == null) throw new ArgumentNullException(nameof(summary));
            // The summary is replaced, not merged. Relocalize raises every derived property
            // because any of them may read a field that changed.
            _summary = summary;
            Relocalize();
        }

        public void Relocalize()
        {
            RaiseAll(
                nameof(Name), nameof(Protocol), nameof(Server), nameof(Shape),
                nameof(Compatibility), nameof(IsUnsupported), nameof(HasWarning), nameof(CompatibilityText),
                nameof(LatencyText), nameof(HasLatency), nameof(FromSubscription), nameof(ShowsLatency));
        }

        /// <summary>
        /// Whether the row belongs under a search. The name and the protocol are what is
        /// searched. Case is ignored, so a filter does not miss "SINGAPORE" because someone
        /// typed "singapore".
        /// </summary>
        public bool Matches(string text)
        {
            // Null, empty and whitespace-only text all match, so a blank search box shows every
            // row.
            if (string.IsNullOrEmpty(text)) return true;

            string query = text.Trim();
            if (query.Length == 0) return true;

            // The name is compared with the current culture because it is text people wrote. The
            // protocol is compared ordinally.
            return
                Name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                Protocol.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// The Servers page: the list, what is selected, and the things that can be done against
    /// both.
    ///
    /// The engine owns the truth, so this holds a copy and replaces it wholesale on each reload
    /// rather than patching rows. A list a few dozen rows long is rebuilt in a moment, and
    /// patching would mean deciding which field of which row a given message changed, which is
    /// where list controls acquire bugs that only show up with the right ordering of events.
    /// </summary>
    public sealed class ProfilesViewModel : ObservableObject
    {
        private readonly IServiceChannel _channel;
        private readonly Loc _loc;

        public const int MeasurementConcurrency = 4;

        private readonly SubscriptionsViewModel _subscriptions;
        private readonly List<ProfileItemViewModel> _all = new List<ProfileItemViewModel>();
        private readonly List<ProfileGroupViewModel> _groups = new List<ProfileGroupViewModel>();
        private CancellationTokenSource _measuring;
        private string _search;
        private ProfileSort _sort;
        private ProfileItemViewModel _selected;
        private ProfileGroupViewModel _local;
        private int _unreadable;
        private bool _loading;
        private bool _measuringAll;
        private int _unmeasured;
        private int _generation;

        public ProfilesViewModel(
            IServiceChannel channel,
            Loc loc,
            SubscriptionsViewModel subscriptions = null)
        {
            if (channel == null) throw new ArgumentNullException("channel");
            if (loc == null) throw new ArgumentNullException("loc");

            _channel = channel;
            _loc = loc;
            _subscriptions = subscriptions;
            // The local group exists from construction so GroupOf always has a fallback, even
            // before the first reload.
            _local = new ProfileGroupViewModel(loc);
            _local.Owner = this;
            _groups.Add(_local);

            Items = new System.Collections.ObjectModel.ObservableCollection<ProfileItemViewModel>();
            Rows = new System.Collections.ObjectModel.ObservableCollection<object>();

            Remove = new AsyncCommand(RemoveSelectedAsync, () => _selected != null);
            // The command is off while a measure-all runs and while the list is empty.
            // MeasureAllAsync also returns early if entered again.
            MeasureAll = new AsyncCommand(
                MeasureAllAsync,
                () => _all.Count > 0 && !_measuringAll);

            // Selecting is a command rather than a binding on the row, because a row in a list
            // control does not set IsSelected and there is no reason for it to.
            Select = new RelayCommand(delegate(object parameter)
            {
                Selected = parameter as ProfileItemViewModel;
            });

            ConnectTo = new RelayCommand(delegate(object parameter) { RequestConnect(parameter); });
            Edit = new RelayCommand(delegate(object parameter) { RequestEdit(parameter); });
            Duplicate = new AsyncCommand(delegate(object parameter) { return DuplicateAsync(parameter); });
            Delete = new AsyncCommand(delegate(object parameter) { return DeleteAsync(parameter); });
            Measure = new AsyncCommand(delegate(object parameter) { return MeasureOneAsync(parameter); });
            RefreshGroup = new AsyncCommand(delegate(object parameter) { return RefreshGroupAsync(parameter); });
            RemoveGroup = new AsyncCommand(delegate(object parameter) { return RemoveGroupAsync(parameter); });
            ToggleGroup = new RelayCommand(delegate(object parameter)
            {
                var group = parameter as ProfileGroupViewModel;
                if (group != null) group.IsCollapsed = !group.IsCollapsed;
            });
        }

        public System.Collections.ObjectModel.ObservableCollection<ProfileItemViewModel> Items { get; private set; }

        /// <summary>
        /// The list the page shows: a heading per group, followed by its rows when it is not
        /// collapsed.
        ///
        /// Items is still the servers and nothing else, so everything that measures or
        /// looks one up does not have to step over a heading.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<object> Rows { get; private set; }

        public AsyncCommand Remove { get; private set; }
        public AsyncCommand MeasureAll { get; private set; }
        public RelayCommand Select { get; private set; }
        public RelayCommand ConnectTo { get; private set; }
        public RelayCommand Edit { get; private set; }
        public AsyncCommand Duplicate { get; private set; }
        public AsyncCommand Delete { get; private set; }
        public AsyncCommand Measure { get; private set; }
        public AsyncCommand RefreshGroup { get; private set; }
        public AsyncCommand RemoveGroup { get; private set; }
        public RelayCommand ToggleGroup { get; private set; }

        public event EventHandler SelectionChanged;

        /// <summary>
        /// What the window should say about something that happened on the page. The page
        /// does not own the window's notice line.
        /// </summary>
        public event EventHandler<NoticeViewModel> Notice;

        /// <summary>
        /// Asks the window to connect to a server. Connecting is the window's business because
        /// it starts something.
        ///
        /// The argument is the profile id.
        /// </summary>
        public event EventHandler<string> ConnectRequested;

        /// <summary>
        /// Asks the application to show the editor for a server, with the id it should open.
        /// </summary>
        public event EventHandler<string> EditRequested;

        /// <summary>
        /// Asks the application to show the editor for a server that does not exist yet.
        /// </summary>
        public event EventHandler AddProfileRequested;

        /// <summary>
        /// Asks the application to show the subscriptions screen, which is where they are
        /// added.
        /// </summary>
        public event EventHandler AddSubscriptionRequested;

        /// <summary>
        /// The clipboard's text, read by the window and handed here.
        ///
        /// Reading the clipboard is a window-shaped thing: this type would have to reach for
        /// it to do anything, and then every test of it would be a test of the host it runs on.
        /// </summary>
        public event EventHandler<string> PasteRequested;

        public void RequestAddProfile()
        {
            // The handler is copied to a local so an unsubscribe between the check and the call
            // cannot leave it null.
            var handler = AddProfileRequested;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public void RequestAddSubscription()
        {
            var handler = AddSubscriptionRequested;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public void RequestPaste(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                // Blank clipboard text is reported here and never reaches PasteRequested handlers.
                Tell(_loc.Get("Paste_ClipboardEmpty"), NoticeSeverity.Warning);
                return;
            }

            var handler = PasteRequested;
            if (handler != null) handler(this, text);
        }

        /// <summary>
        /// How the page asks before removing anything.
        ///
        /// A delegate rather than the dialog itself, so this assembly does not have to reach
        /// for a dialog. The window answers it, and when nothing answers it the removal is
        /// refused, because refusing to do something that is not confirmed is the safe reading.
        /// </summary>
        public Func<string, string, Task<bool>> ConfirmAsync { get; set; }

        /// <summary>
        /// The selected server, and null when nothing is selected.
        /// </summary>
        public ProfileItemViewModel Selected
        {
            get { return _selected; }
            set
            {
                // Setting the row that is already selected returns here, so SelectionChanged fires
                // only on a real change.
                if (ReferenceEquals(_selected, value)) return;

                // The old row is cleared before the new one is set, so at most one row reports
                // IsSelected.
                if (_selected != null) _selected.IsSelected = false;
                _selected = value;
                if (_selected != null) _selected.IsSelected = true;

                AnnounceSelection();
            }
        }

        private void AnnounceSelection()
        {
            Raise(nameof(Selected));
            Raise(nameof(HasSelection));
            // Remove can only run with a selection, so its enabled state follows this.
            Remove.RaiseCanExecuteChanged();

            var handler = SelectionChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public bool HasSelection { get { return _selected != null; } }

        /// <summary>
        /// What to show, from the words in the box. Names, protocols and subscription names
        /// are matched; the engine is never asked, because typing into a search box should
        /// not be expensive.
        /// </summary>
        public string Search
        {
            get { return _search; }
            set { if (Set(ref _search, value, nameof(Search))) Rebuild(); }
        }

        public ProfileSort Sort
        {
            get { return _sort; }
            set { if (Set(ref _sort, value, nameof(Sort))) Rebuild(); }
        }

        public bool IsLoading
        {
            get { return _loading; }
            private set { Set(ref _loading, value, nameof(IsLoading)); }
        }

        /// <summary>
        /// True when there is nothing to list at all. Distinct from NothingMatched, which is
        /// about a filter: a list with servers in it and nothing showing is the search having
        /// found nothing, and the page should not also say the engine has no servers.
        /// </summary>
        public bool IsEmpty { get { return _all.Count == 0; } }

        public bool NothingMatched { get { return _all.Count > 0 && Items.Count == 0; } }

        public int UnreadableProfiles { get { return _unreadable; } }

        public bool HasUnreadableProfiles { get { return _unreadable > 0; } }

        /// <summary>
        /// True while every server is being measured.
        /// </summary>
        public bool IsMeasuringAll { get { return _measuringAll; } }

        /// <summary>
        /// True when the last measurement could not reach some of them.
        /// </summary>
        public bool HasUnmeasured { get { return _unmeasured > 0; } }

        /// <summary>
        /// The words for how many were not measured, or empty when all were.
        /// </summary>
        public string UnmeasuredText
        {
            get { return _unmeasured == 0 ? string.Empty : _loc.Format("Profiles_Unmeasured", _unmeasured); }
        }

        /// <summary>
        /// The words for how many servers the engine could not read, or empty when it read
        /// them all.
        /// </summary>
        public string UnreadableText
        {
            get { return _unreadable == 0 ? string.Empty : _loc.Format("Profiles_Unreadable", _unreadable); }
        }

        public async Task ReloadAsync()
        {
            IsLoading = true;
            try
            {
                // A failed call returns before anything is cleared, so the list, groups and
                // selection from the last successful load stay. The finally still clears
                // IsLoading.
                var result = await _channel
                    .CallAsync<ProfileListResponse>("profiles.list")
                    .ConfigureAwait(true);

                if (!result.Succeeded)
                {
                    Report(result.Error, NoticeSeverity.Warning);
                    return;
                }

                // The engine may renumber rows between sessions, so the selection is held by
                // id across a reload rather than by position.
                string previous = _selected == null ? null : _selected.Id;

                // Bumping the generation makes any measurement still in flight drop its result
                // instead of writing into rows that are about to be replaced.
                _generation++;
                _all.Clear();
                _unreadable = result.Value.UnreadableProfiles;
                foreach (ProfileSummary summary in result.Value.Profiles)
                {
                    var item = new ProfileItemViewModel(summary, _loc);
                    item.Owner = this;
                    _all.Add(item);
                }

                // Groups must exist before Rebuild, which files each row under a group through
                // GroupOf and matches group names in the filter.
                RebuildGroups();
                Rebuild();
                // Selection is restored last, once the rows it has to be found among exist.
                RestoreSelection(previous);

                RaiseAll(nameof(IsEmpty), nameof(UnreadableProfiles), nameof(HasUnreadableProfiles), nameof(UnreadableText));
                MeasureAll.RaiseCanExecuteChanged();
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Selects the row with this id, or clears the selection when there is no such row,
        /// which covers a server that has since gone as well as a stale id that was never right.
        /// </summary>
        public void SelectById(string profileId)
        {
            // Ids are matched exactly and ordinally, and the first row with that id wins.
            if (string.IsNullOrEmpty(profileId))
            {
                Selected = null;
                return;
            }

            foreach (ProfileItemViewModel item in _all)
            {
                if (string.Equals(item.Id, profileId, StringComparison.Ordinal))
                {
                    Selected = item;
                    return;
                }
            }

            Selected = null;
        }

        public ProfileItemViewModel Find(string profileId)
        {
            if (string.IsNullOrEmpty(profileId)) return null;
            foreach (ProfileItemViewModel item in _all)
            {
                if (string.Equals(item.Id, profileId, StringComparison.Ordinal)) return item;
            }
            return null;
        }

        /// <summary>
        /// Renames a server, then reloads the list.
        /// </summary>
        public async Task<bool> RenameAsync(string profileId, string name)
        {
            // The list is reloaded only on success. On failure a notice is raised and false
            // returned, with the list left as it was.
            var result = await _channel.CallAsync<ProfileIdRequest>(
                "profiles.rename",
                new ProfileRenameRequest { ProfileId = profileId, DisplayName = name })
                .ConfigureAwait(true);

            if (!result.Succeeded)
            {
                Report(result.Error, NoticeSeverity.Error);
                return false;
            }

            await ReloadAsync().ConfigureAwait(true);
            return true;
        }

        public void Relocalize()
        {
            foreach (ProfileItemViewModel item in _all) item.Relocalize();
            Raise(nameof(UnreadableText));
        }

        /// <summary>
        /// Stops whatever is being probed, if anything. Called when the page is left, so a
        /// measurement cannot write to a list the user has left.
        /// </summary>
        public void CancelMeasurements()
        {
            // The generation moves first so a single-server probe in flight is dropped too,
            // because those hold no cancellation token.
            _generation++;
            var life = _measuring;
            // The field is cleared before Cancel and Dispose so nothing later picks up a source
            // that is being disposed.
            _measuring = null;
            if (life != null)
            {
                life.Cancel();
                life.Dispose();
            }
            // Every row goes back to idle here rather than waiting for the in-flight calls to
            // finish.
            foreach (ProfileItemViewModel item in _all)
            {
                item.IsMeasuring = false;
            }
        }

        private async Task RemoveSelectedAsync()
        {
            // The target is taken before the await, so the removal hits the row selected when the
            // command ran, even if the selection changes meanwhile.
            ProfileItemViewModel target = _selected;
            if (target == null) return;

            // A missing or declining confirmation ends here before anything is sent to the engine.
            if (!await ConfirmedAsync("Profiles_ConfirmRemove", "Profiles_ConfirmRemoveBody").ConfigureAwait(true))
            {
                return;
            }

            var result = await _channel.CallAsync<ProfileIdRequest>("profiles.remove",
                new ProfileIdRequest { ProfileId = target.Id }).ConfigureAwait(true);

            if (!result.Succeeded)
            {
                Report(result.Error, NoticeSeverity.Error);
                return;
            }

            await ReloadAsync().ConfigureAwait(true);
        }

        private async Task MeasureAllAsync()
        {
            if (_measuringAll) return;

            // Any earlier run is stopped first. Only a result matching the generation taken below
            // is applied.
            CancelMeasurements();
            var life = new CancellationTokenSource();
            _measuring = life;

            int generation = ++_generation;

            _measuringAll = true;
            MeasureAll.RaiseCanExecuteChanged();
            Raise(nameof(IsMeasuringAll));

            // Every row is marked at once, which also clears each row's last measurement problem
            // through the IsMeasuring setter.
            foreach (ProfileItemViewModel item in _all) item.IsMeasuring = true;

            try
            {
                var result = await _channel
                    .CallAsync<MeasureAllResponse>("profiles.measure", timeout: TimeSpan.FromSeconds(45))
                    .ConfigureAwait(true);

                // A result that arrives after the page was left, a reload, or another cancel is
                // dropped. The finally still returns rows to idle.
                if (life.IsCancellationRequested || generation != _generation) return;
                if (!result.Succeeded)
                {
                    // A refusal because the engine is already busy is not worth reporting.
                    if (!IsExpectedConcurrency(result.Error)) Report(result.Error, NoticeSeverity.Warning);
                    return;
                }

                Apply(result.Value);
            }
            finally
            {
                // Every row stops saying measuring at the same time.
                foreach (ProfileItemViewModel item in _all) item.IsMeasuring = false;

                // Reset even on an early return, so the command always becomes available again.
                _measuringAll = false;
                MeasureAll.RaiseCanExecuteChanged();
                Raise(nameof(IsMeasuringAll));
            }
        }

        private void Apply(MeasureAllResponse response)
        {
            foreach (LatencyResponse result in response.Results)
            {
                // Results for ids no longer in the list are skipped.
                ProfileItemViewModel item = Find(result.ProfileId);
                if (item == null) continue;

                // The summary is changed in place and passed back through Update, so the row
                // raises its derived properties for the new number.
                item.Summary.LatencyMilliseconds = result.Milliseconds;
                item.Update(item.Summary);
            }

            // The count replaces the previous run's count rather than adding to it.
            _unmeasured = response.Unmeasured;
            Raise(nameof(UnmeasuredText));
            Raise(nameof(HasUnmeasured));

            // Only the latency order depends on what was just measured.
            if (_sort == ProfileSort.Latency) Rebuild();
        }

        /// <summary>
        /// Measures one server when asked to by its row's command. It never starts a
        /// connection; the Connect command is the one place that connects.
        /// </summary>
        private async Task MeasureOneAsync(object parameter)
        {
            var target = parameter as ProfileItemViewModel;
            // A row already measuring is ignored, and so is any row during a measure-all, so one
            // row never has two probes running.
            if (target == null || target.IsMeasuring || _measuringAll) return;

            // Captured without incrementing. A reload, a measure-all or leaving the page moves the
            // generation, and this result is then dropped.
            int generation = _generation;
            target.IsMeasuring = true;
            try
            {
                var result = await _channel
                    .CallAsync<LatencyResponse>(
                        "profiles.probe",
                        new ProfileIdRequest { ProfileId = target.Id },
                        timeout: TimeSpan.FromSeconds(15))
                    .ConfigureAwait(true);

                // A stale result is dropped without touching the row. The finally still stops its
                // measuring state.
                if (generation != _generation) return;

                if (!result.Succeeded)
                {
                    target.SetMeasurementProblem(WordFor(result.Error));
                    return;
                }

                target.ClearMeasurementProblem();
                target.Summary.LatencyMilliseconds = result.Value.Milliseconds;
                target.Update(target.Summary);
            }
            finally
            {
                target.IsMeasuring = false;
            }
        }

        /// <summary>
        /// A refusal that only means the engine was busy when asked.
        /// </summary>
        public static bool IsExpectedConcurrency(ErrorInfo error)
        {
            if (error == null) return false;
            string codeName = error.CodeName;
            // Code names are compared exactly and case-sensitively. A null error or any other code
            // counts as a real failure.
            return codeName == "RateLimited"
                || codeName == "RepairAlreadyRunning"
                || codeName == "EngineBusy";
        }

        private string WordFor(ErrorInfo error)
        {
            return _loc.Get(TextKeys.Error(error == null ? null : error.CodeName), "Error_Unexpected");
        }

        /// <summary>
        /// Asks to connect to a server.
        ///
        /// It selects it first, and then asks, so the server being connected to is always the
        /// one shown as selected.
        /// </summary>
        private void RequestConnect(object parameter)
        {
            var target = parameter as ProfileItemViewModel;
            if (target == null) return;

            // Selection is set before the event, so handlers reading Selected see the server being
            // connected to.
            Selected = target;

            var handler = ConnectRequested;
            if (handler != null) handler(this, target.Id);
        }

        private void RequestEdit(object parameter)
        {
            var target = parameter as ProfileItemViewModel;
            if (target == null) return;

            var handler = EditRequested;
            if (handler != null) handler(this, target.Id);
        }

        private async Task DuplicateAsync(object parameter)
        {
            var target = parameter as ProfileItemViewModel;
            if (target == null) return;

            var result = await _channel.CallAsync<ProfileEditable>(
                "profiles.duplicate",
                new ProfileIdRequest { ProfileId = target.Id })
                .ConfigureAwait(true);

            if (!result.Succeeded)
            {
                Report(result.Error, NoticeSeverity.Error);
                return;
            }

            // The reload comes first because it restores the previous selection. Selecting the
            // copy afterwards is what leaves the new one selected.
            await ReloadAsync().ConfigureAwait(true);
            SelectById(result.Value.ProfileId);
        }

        /// <summary>
        /// Removes one server. Asks first, because once it is gone there is no undo.
        /// </summary>
        private async Task DeleteAsync(object parameter)
        {
            var target = parameter as ProfileItemViewModel;
            if (target == null) return;

            // A missing or declining confirmation ends here before anything is sent to the engine.
            if (!await ConfirmedAsync("Profiles_ConfirmRemove", "Profiles_ConfirmRemoveBody").ConfigureAwait(true))
            {
                return;
            }

            var result = await _channel.CallAsync<ProfileIdRequest>(
                "profiles.remove",
                new ProfileIdRequest { ProfileId = target.Id })
                .ConfigureAwait(true);

            if (!result.Succeeded)
            {
                Report(result.Error, NoticeSeverity.Error);
                return;
            }

            await ReloadAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Re-downloads one subscription in place. The group's heading is the only place that
        /// can name which subscription is meant, so the command is defined beneath it rather
        /// than on the page's toolbar where there is no subscription to mean.
        /// </summary>
        private async Task RefreshGroupAsync(object parameter)
        {
            var group = parameter as ProfileGroupViewModel;
            // The local group has no subscription id, and without a subscriptions page there is
            // nothing to refresh, so both cases are ignored.
            if (group == null || group.IsLocal || _subscriptions == null) return;

            await _subscriptions.RefreshAsync(group.SubscriptionId).ConfigureAwait(true);
            group.Relocalize();
        }

        /// <summary>
        /// Removes a whole subscription, its servers included. Asks first, because this deletes
        /// more rows than any one removal does.
        /// </summary>
        private async Task RemoveGroupAsync(object parameter)
        {
            var group = parameter as ProfileGroupViewModel;
            if (group == null || group.IsLocal || _subscriptions == null) return;

            if (!await ConfirmedAsync("Subscription_ConfirmRemove", "Subscription_ConfirmRemoveBody").ConfigureAwait(true))
            {
                return;
            }

            await _subscriptions.RemoveAsync(group.SubscriptionId).ConfigureAwait(true);
        }

        private Task<bool> ConfirmedAsync(string titleKey, string bodyKey)
        {
            // The delegate is read once into a local. With no delegate the answer is false, so
            // nothing is removed.
            Func<string, string, Task<bool>> confirm = ConfirmAsync;
            return confirm == null ? Task.FromResult(false) : confirm(_loc.Get(titleKey), _loc.Get(bodyKey));
        }

        private void RestoreSelection(string previous)
        {
            // The field is cleared directly, not through Selected, so the row from the previous
            // load is not touched and no SelectionChanged fires merely for clearing it. SelectById
            // then selects the matching new row through the setter. When no row matches, the loss
            // of the selection is announced here.
            ProfileItemViewModel old = _selected;
            _selected = null;
            foreach (ProfileItemViewModel item in _all) item.IsSelected = false;
            SelectById(previous);
            if (old != null && _selected == null) AnnounceSelection();
        }

        private void Rebuild()
        {
            var shown = new List<ProfileItemViewModel>();
            foreach (ProfileItemViewModel item in _all)
            {
                // A subscription's own name is matched too, so typing its name shows its
                // servers even if no single server of it is called that.
                if (item.Matches(_search) || GroupOf(item).Matches(_search)) shown.Add(item);
            }

            // Filtering happens before sorting, so only the surviving rows are sorted.
            ApplyOrder(shown);

            Items.Clear();
            foreach (ProfileItemViewModel item in shown) Items.Add(item);

            // Rows is built from Items, so it has to come after Items is refilled.
            RebuildRows();

            RaiseAll(nameof(NothingMatched), nameof(IsEmpty));
        }

        private void ApplyOrder(List<ProfileItemViewModel> rows)
        {
            // Any sort value not listed here leaves the rows in the order the engine returned
            // them.
            switch (_sort)
            {
                case ProfileSort.Latency:
                    rows.Sort(delegate(ProfileItemViewModel a, ProfileItemViewModel b)
                    {
                        int byLatency = a.LatencyOrder.CompareTo(b.LatencyOrder);
                        return byLatency != 0 ? byLatency : string.Compare(
                            a.Name, b.Name, StringComparison.CurrentCulture);
                    });
                    break;

                case ProfileSort.Name:
                    // List.Sort is not stable, so rows with equal names may swap places between
                    // rebuilds.
                    rows.Sort(delegate(ProfileItemViewModel a, ProfileItemViewModel b)
                    {
                        return string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
                    });
                    break;

            }
        }

        /// <summary>
        /// One heading per place a server came from.
        ///
        /// Local comes first; the rest follow the subscriptions the way that page lists them,
        /// so the two windows agree about what order things are in.
        /// </summary>
        private void RebuildGroups()
        {
            _groups.Clear();

            // Local is recreated here, so it is always the first entry in _groups.
            _local = new ProfileGroupViewModel(_loc);
            _local.Owner = this;
            _groups.Add(_local);

            if (_subscriptions != null)
            {
                foreach (SubscriptionItemViewModel subscription in _subscriptions.Items)
                {
                    var group = new ProfileGroupViewModel(subscription, _loc);
                    group.Owner = this;
                    _groups.Add(group);
                }
            }

            // A server that names a subscription the page does not know about still needs
            // somewhere to go, otherwise it would be matched by the filter and shown nowhere.
            AddHeadingsForSubscriptionsWeDoNotHave();
        }

        private void AddHeadingsForSubscriptionsWeDoNotHave()
        {
            // Each new heading joins _groups before the next row is checked. So three rows naming
            // the same unknown subscription still yield one extra heading, not three.
            foreach (ProfileItemViewModel item in _all)
            {
                string subscription = item.SubscriptionId;
                if (string.IsNullOrEmpty(subscription)) continue;

                bool known = false;
                foreach (ProfileGroupViewModel group in _groups)
                {
                    if (string.Equals(group.SubscriptionId, subscription, StringComparison.Ordinal))
                    {
                        known = true;
                        break;
                    }
                }

                if (!known)
                {
                    // A heading built from the id alone, placed after all the known subscriptions.
                    var group = new ProfileGroupViewModel(subscription, _loc);
                    group.Owner = this;
                    _groups.Add(group);
                }
            }
        }

        private ProfileGroupViewModel GroupOf(ProfileItemViewModel item)
        {
            string subscription = item.SubscriptionId;
            // Rows with no subscription fall under the local group, and so do any whose
            // subscription has no heading.
            if (string.IsNullOrEmpty(subscription)) return _local;

            // This is a linear scan per call. RebuildRows calls it for every row inside every
            // group, so the cost grows with groups times rows.
            foreach (ProfileGroupViewModel group in _groups)
            {
                if (string.Equals(group.SubscriptionId, subscription, StringComparison.Ordinal)) return group;
            }
            return _local;
        }

        /// <summary>
        /// Turns Items, which is the servers in their sort order and nothing else, into the
        /// rows the page actually shows: a heading per group and that group's servers under
        /// it when not collapsed.
        ///
        /// It is built from Items rather than from _all, so the heading counts and the
        /// expanded children are exactly the rows that survived the filter.
        /// </summary>
        internal void RebuildRows()
        {
            Rows.Clear();

            // Whitespace-only text counts as not searching, the same way Matches treats it.
            bool searching = !string.IsNullOrEmpty(_search) && _search.Trim().Length > 0;

            foreach (ProfileGroupViewModel group in _groups)
            {
                var members = new List<ProfileItemViewModel>();
                foreach (ProfileItemViewModel item in Items)
                {
                    // Reference comparison works because GroupOf returns the same objects held in
                    // _groups.
                    if (ReferenceEquals(GroupOf(item), group)) members.Add(item);
                }

                // The count comes from the filtered rows, so during a search a heading shows how
                // many of its servers matched, not how many it has.
                group.Count = members.Count;

                // An empty group is drawn only for a subscription, and only while nothing is
                // being searched for.
                if (members.Count == 0 && (group.IsLocal || searching)) continue;

                Rows.Add(group);
                // A collapsed group still shows its heading and count. Only its rows are left out.
                if (group.IsCollapsed) continue;

                foreach (ProfileItemViewModel item in members) Rows.Add(item);
            }
        }

        /// <summary>
        /// Says that the clipboard could not be read because something else was using it.
        /// </summary>
        public void ReportClipboardBusy()
        {
            Tell(_loc.Get("Paste_ClipboardBusy"), NoticeSeverity.Warning);
        }

        private void Tell(string text, NoticeSeverity severity)
        {
            var handler = Notice;
            if (handler != null) handler(this, new NoticeViewModel(text, severity, NoticeKind.Other));
        }

        private void Report(ErrorInfo error, NoticeSeverity severity)
        {
            var handler = Notice;
            // With no listener this returns before the text is looked up.
            if (handler == null) return;

            // A null error looks up the key for a null code name, with "Error_Unexpected" passed
            // as the fallback.
            string key = TextKeys.Error(error == null ? null : error.CodeName);
            string text = _loc.Get(key, "Error_Unexpected");
            handler(this, new NoticeViewModel(text, severity, NoticeKind.Other));
        }
    }

    /// <summary>
    /// A choice in a combo box: what is chosen and what is said for it.
    ///
    /// The value never changes; only the label is translated, and it re-translates when the
    /// language does.
    /// </summary>
    public sealed class ChoiceViewModel : ObservableObject
    {
        private readonly Loc _loc;
        private readonly string _key;

        public ChoiceViewModel(object value, string labelKey, Loc loc)
        {
            if (loc == null) throw new ArgumentNullException("loc");

            Value = value;
            _key = labelKey;
            _loc = loc;
        }

        public object Value { get; private set; }

        /// <summary>
        /// Looked up on every read, so after a language change raising Label is enough.
        /// </summary>
        public string Label { get { return _loc.Get(_key); } }

        public void Relocalize()
        {
            Raise(nameof(Label));
        }
    }
}
