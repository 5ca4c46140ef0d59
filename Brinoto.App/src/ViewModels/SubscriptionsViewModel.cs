/*
 * Keeps the app's list of subscriptions in step with the service and runs the add, refresh and
 * remove requests against it. Every mutation follows the same path: call the service, and on
 * failure turn the ErrorInfo into a worded notice and stop. On success it reloads the whole list
 * from subscriptions.list, reports the import counts where the answer carries them, and raises
 * ProfilesChanged. Selection, the add form and the busy flag are shared state read by the command
 * predicates, so each setter that changes them re-raises CanExecuteChanged on the commands that
 * depend on it. Refresh and remove act on a row found by id in Items, so an id that is not listed
 * does nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;
using Brinoto.App.Services;
using Brinoto.Contracts.Messages;

namespace Brinoto.App.ViewModels
{
    /// <summary>The subscriptions page: fetch, refresh and remove the feeds profiles come from.</summary>
    public sealed class SubscriptionsViewModel : ObservableObject
    {
        private readonly IServiceChannel _channel;
        private readonly Loc _loc;
        /// <summary>
        /// The row the commands act on; its id survives a reload, the row object itself does not.
        /// </summary>
        private SubscriptionItemViewModel _selected;
        private string _url;
        private string _name;
        private bool _busy;
        private NoticeSeverity _severity;
        /// <summary>
        /// Starts empty rather than null so HasMessage can read its Length; Message and Severity
        /// have no setters and change only through SetMessage.
        /// </summary>
        private string _message = string.Empty;

        public SubscriptionsViewModel(IServiceChannel channel, Loc loc)
        {
            if (channel == null) { throw new ArgumentNullException("channel"); }
            if (loc == null) { throw new ArgumentNullException("loc"); }

            _channel = channel;
            _loc = loc;
            Items = new ObservableCollection<SubscriptionItemViewModel>();

            // The predicates are read only when a command asks, so they update on screen only when
            // the matching RaiseCanExecuteChanged call is made from a setter.
            Add = new AsyncCommand(AddAsync, () => HasUrl);
            Refresh = new AsyncCommand(RefreshSelectedAsync, () => _selected != null);
            Remove = new AsyncCommand(RemoveSelectedAsync, () => _selected != null);
        }

        /// <summary>
        /// Raised after a mutation that can change the profiles list (add, refresh, remove).
        /// </summary>
        public event EventHandler ProfilesChanged;

        public ObservableCollection<SubscriptionItemViewModel> Items { get; private set; }

        public AsyncCommand Add { get; private set; }

        public AsyncCommand Refresh { get; private set; }

        public AsyncCommand Remove { get; private set; }

        public SubscriptionItemViewModel Selected
        {
            get { return _selected; }
            set
            {
                // Only when the value actually changed are the derived HasSelection and the two
                // row commands re-announced.
                if (Set(ref _selected, value))
                {
                    Raise("HasSelection");
                    Refresh.RaiseCanExecuteChanged();
                    Remove.RaiseCanExecuteChanged();
                }
            }
        }

        public bool HasSelection
        {
            get { return _selected != null; }
        }

        public string Url
        {
            get { return _url; }
            set { if (Set(ref _url, value)) { Raise("HasUrl"); Add.RaiseCanExecuteChanged(); } }
        }

        public string Name
        {
            get { return _name; }
            set { Set(ref _name, value); }
        }

        public bool HasUrl
        {
            // A url of only spaces counts as missing, so Add stays disabled for "   "; the stored
            // value itself is not trimmed and is sent as typed.
            get { return !string.IsNullOrEmpty(_url) && _url.Trim().Length > 0; }
        }

        public bool IsBusy
        {
            get { return _busy; }
            private set { Set(ref _busy, value); }
        }

        /// <summary>
        /// Derived from Items, so it is raised by hand after each reload.
        /// </summary>
        public bool IsEmpty
        {
            get { return Items.Count == 0; }
        }

        public string Message
        {
            get { return _message; }
        }

        public NoticeSeverity Severity
        {
            get { return _severity; }
        }

        public bool HasMessage
        {
            get { return _message.Length > 0; }
        }

        /// <summary>Fills the list from the service's read model.</summary>
        public async Task ReloadAsync()
        {
            IsBusy = true;
            try
            {
                var result = await _channel.CallAsync<SubscriptionListResponse>("subscriptions.list")
                    .ConfigureAwait(true);
                if (!result.Succeeded)
                {
                    // A failed list keeps the old rows and only shows a warning.
                    SetMessage(Word(result.Error), NoticeSeverity.Warning);
                    return;
                }

                // Reloads keep the selection by id, so a background refresh does not steal it.
                string keep = _selected == null ? null : _selected.Id;

                // Every row is rebuilt as a new object, which is why the id was taken first: the
                // old reference would match nothing in the new list.
                Items.Clear();
                foreach (SubscriptionSummary subscription in result.Value.Subscriptions)
                {
                    Items.Add(new SubscriptionItemViewModel(subscription, _loc));
                }

                // If the kept id is gone, for example after its removal, FindById gives null and
                // the selection clears, which disables Refresh and Remove.
                Selected = FindById(keep);
                Raise("IsEmpty");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>Rebuilds every row's wording once the language changed.</summary>
        public void Relocalize()
        {
            foreach (SubscriptionItemViewModel item in Items)
            {
                item.Relocalize();
            }
        }

        /// <summary>Clears the add form.</summary>
        public void ClearEntry()
        {
            // Writes the fields directly and raises the three names together instead of going
            // through the setters.
            _url = null;
            _name = null;
            RaiseAll("Url", "Name", "HasUrl");
            Add.RaiseCanExecuteChanged();
        }

        private async Task AddAsync()
        {
            IsBusy = true;
            try
            {
                // Sends the url and name as typed with a 60-second limit; the answer carries the
                // import counts that ReportOutcome words.
                var result = await _channel.CallAsync<SubscriptionRefreshResponse>(
                    "subscriptions.add",
                    new SubscriptionAddRequest { Url = _url, DisplayName = _name },
                    TimeSpan.FromSeconds(60)).ConfigureAwait(true);

                if (!result.Succeeded)
                {
                    SetMessage(Word(result.Error), NoticeSeverity.Error);
                    return;
                }

                // The form is cleared only on success, so a rejected url stays in place for
                // correction; ReportOutcome runs after the reload, so its notice is the last one
                // written.
                ClearEntry();
                await ReloadAsync().ConfigureAwait(true);
                ReportOutcome(result.Value);
                RaiseProfilesChanged();
            }
            finally
            {
                IsBusy = false;
            }
        }

        private Task RefreshSelectedAsync()
        {
            return RefreshAsync(_selected == null ? null : _selected.Id);
        }

        /// <summary>Fetches one subscription again.</summary>
        public async Task RefreshAsync(string subscriptionId)
        {
            // Rows are looked up fresh by id; an unknown, null or empty id returns without calling
            // the service.
            SubscriptionItemViewModel target = FindById(subscriptionId);
            if (target == null)
            {
                return;
            }

            // Marks only this row; IsBusy is not set here, though the reload below sets and clears
            // it.
            target.IsRefreshing = true;
            try
            {
                var result = await _channel.CallAsync<SubscriptionRefreshResponse>(
                    "subscriptions.refresh",
                    new SubscriptionIdRequest { SubscriptionId = target.Id },
                    TimeSpan.FromSeconds(60)).ConfigureAwait(true);

                if (!result.Succeeded)
                {
                    SetMessage(Word(result.Error), NoticeSeverity.Error);
                    return;
                }

                await ReloadAsync().ConfigureAwait(true);
                ReportOutcome(result.Value);
                RaiseProfilesChanged();
            }
            finally
            {
                // Runs on every path, including the early return on failure and a thrown call, so
                // the row's indicator is always reset.
                target.IsRefreshing = false;
            }
        }

        private Task RemoveSelectedAsync()
        {
            return RemoveAsync(_selected == null ? null : _selected.Id);
        }

        /// <summary>Removes a subscription; the profiles it contributed are removed with it.</summary>
        public async Task RemoveAsync(string subscriptionId)
        {
            SubscriptionItemViewModel target = FindById(subscriptionId);
            if (target == null)
            {
                return;
            }

            IsBusy = true;
            try
            {
                var result = await _channel.CallAsync<SubscriptionIdRequest>(
                    "subscriptions.remove",
                    new SubscriptionIdRequest { SubscriptionId = target.Id }).ConfigureAwait(true);

                if (!result.Succeeded)
                {
                    SetMessage(Word(result.Error), NoticeSeverity.Error);
                    return;
                }

                // Remove reports no counts, so only the reload and the event follow success.
                await ReloadAsync().ConfigureAwait(true);
                RaiseProfilesChanged();
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Picks one notice by priority: a retained active profile outranks partial rejection,
        /// which outranks plain success. For example Imported 8 with Rejected 2 gives the
        /// ImportedPartly warning with 8 and 2, while Imported 8 with Rejected 0 gives Imported as
        /// information.
        /// </summary>
        private void ReportOutcome(SubscriptionRefreshResponse response)
        {
            if (response.ActiveProfileRetained)
            {
                SetMessage(_loc.Get("Subscription_ActiveRetained"), NoticeSeverity.Warning);
                return;
            }

            if (response.Rejected > 0)
            {
                SetMessage(
                    _loc.Format("Subscription_ImportedPartly", response.Imported, response.Rejected),
                    NoticeSeverity.Warning);
                return;
            }

            SetMessage(_loc.Format("Subscription_Imported", response.Imported), NoticeSeverity.Information);
        }

        /// <summary>
        /// Linear ordinal search returning the first match; a null or empty id returns null without
        /// scanning.
        /// </summary>
        private SubscriptionItemViewModel FindById(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            foreach (SubscriptionItemViewModel item in Items)
            {
                if (string.Equals(item.Id, id, StringComparison.Ordinal))
                {
                    return item;
                }
            }

            return null;
        }

        private void RaiseProfilesChanged()
        {
            // Copies the delegate first so a handler removed between the check and the call does
            // not leave it null.
            EventHandler handler = ProfilesChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private string Word(ErrorInfo error)
        {
            return TextKeys.Describe(error, _loc);
        }

        /// <summary>
        /// Writes both fields before raising, so a listener reading Message or Severity on any of
        /// the three notifications sees the new pair.
        /// </summary>
        private void SetMessage(string text, NoticeSeverity severity)
        {
            _message = text;
            _severity = severity;
            RaiseAll("Message", "Severity", "HasMessage");
        }
    }
}
