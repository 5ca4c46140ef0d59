using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;
using Brinoto.App.Services;
using Brinoto.Contracts.Messages;

namespace Brinoto.App.ViewModels
{
    /// <summary>
    /// View-model of the paste dialog.
    ///
    /// <para>
    /// Two steps, so a person can see what will happen before it happens.
    /// The text is scanned first, and only afterwards is what was found
    /// imported — the configurations in one call, each subscription address
    /// in one call of its own — so finding out is always distinguishable
    /// from doing something.
    /// </para>
    /// </summary>
    public sealed class ImportPasteViewModel : ObservableObject
    {
        public ImportPasteViewModel(IServiceChannel channel, Loc loc, string pasted)
        {
            if (channel == null) throw new ArgumentNullException("channel");
            if (loc == null) throw new ArgumentNullException("loc");
            _channel = channel;
            _loc = loc;
            _pasted = pasted ?? string.Empty;
            ImportAll = new AsyncCommand(ImportAllAsync, () => CanImport);
        }

        public AsyncCommand ImportAll { get; private set; }

        /// <summary>
        /// Raised once something has actually been imported, from the same
        /// step that has just completed.
        /// </summary>
        public event EventHandler Completed;

        public int ConfigurationCount { get { return _configurations; } }

        /// <summary>Subscription addresses found in the text.</summary>
        public int SubscriptionCount { get { return _subscriptions.Count; } }

        /// <summary>True when there is at least one config to import.</summary>
        public bool HasConfigurations { get { return _configurations > 0; } }

        /// <summary>True when there is at least one address to follow.</summary>
        public bool HasSubscriptions { get { return _subscriptions.Count > 0; } }

        /// <summary>True when scanning found nothing usable.</summary>
        public bool IsEmpty { get { return _configurations == 0 && _subscriptions.Count == 0; } }

        /// <summary>True once <see cref="ScanAsync"/> has completed at least once.</summary>
        public bool IsScanned { get { return _scanned; } }

        /// <summary>
        /// One sentence saying what was found — produced here, in
        /// the language this dialog is running in, rather than returned by the
        /// service.
        /// </summary>
        public string Summary
        {
            get
            {
                if (!_scanned) return string.Empty;
                if (IsEmpty) return _loc.Get("Import_NothingFound");
                var parts = new List<string>();
                if (HasConfigurations) parts.Add(_loc.Format("Import_FoundConfigurations", _configurations));
                if (HasSubscriptions) parts.Add(_loc.Format("Import_FoundSubscriptions", _subscriptions.Count));
                return string.Join("  ·  ", parts.ToArray());
            }
        }

        public bool IsBusy
        {
            get { return _busy; }
            private set
            {
                if (Set(ref _busy, value))
                {
                    Raise("CanImport");
                    ImportAll.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>True once something can actually be imported.</summary>
        public bool CanImport { get { return _scanned && !_busy && !_done && !IsEmpty; } }

        /// <summary>True once the import has been carried out.</summary>
        public bool IsFinished { get { return _done; } }

        /// <summary>
        /// What happened last, in words the user can act on.
        /// </summary>
        public string Message { get { return _message; } }

        /// <summary>
        /// How serious <see cref="Message"/> is.
        /// </summary>
        public NoticeSeverity Severity { get { return _severity; } }

        /// <summary>True when <see cref="Message"/> holds something to show.</summary>
        public bool HasMessage { get { return _message.Length > 0; } }

        /// <summary>First step — asks the service what the text holds; nothing is imported.</summary>
        public async Task ScanAsync()
        {
            IsBusy = true;
            try
            {
                // The scan sends the whole pasted text and imports nothing; its counts are what
                // CanImport and the summary rest on.
                var result = await _channel.CallAsync<ProfileScanResponse>("profiles.scan", new ProfileLinkRequest { Link = _pasted }).ConfigureAwait(true);
                if (!result.Succeeded)
                {
                    // A failed scan leaves _scanned as it was, so the import stays unavailable
                    // after a first-time failure.
                    SetMessage(Word(result.Error), NoticeSeverity.Error);
                    return;
                }

                _configurations = result.Value.Configurations;
                // The list is replaced, not added to, so scanning again never queues an address
                // twice.
                _subscriptions.Clear();
                foreach (string address in result.Value.SubscriptionAddresses) _subscriptions.Add(address);
                _scanned = true;
                RaiseAll("ConfigurationCount", "SubscriptionCount", "HasConfigurations", "HasSubscriptions",
                         "IsEmpty", "IsScanned", "Summary", "CanImport");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Imports what was found — configurations first, then the
        /// subscription addresses. Never called by the window while this is in
        /// flight.
        /// </summary>
        private async Task ImportAllAsync()
        {
            IsBusy = true;
            try
            {
                int imported = 0, duplicates = 0, rejected = 0;
                bool failed = false;

                if (HasConfigurations)
                {
                    // The configurations go in one call with the whole pasted text, given 30
                    // seconds; each subscription below gets 60 seconds, since it is fetched as
                    // well.
                    var added = await _channel.CallAsync<ProfileImportResponse>(
                        "profiles.add", new ProfileLinkRequest { Link = _pasted }, TimeSpan.FromSeconds(30)).ConfigureAwait(true);
                    if (added.Succeeded)
                    {
                        imported = added.Value.Imported;
                        duplicates = added.Value.Duplicates;
                        rejected = added.Value.Rejected;
                    }
                    else
                    {
                        failed = true;
                        SetMessage(Word(added.Error), NoticeSeverity.Error);
                    }
                }

                int subscriptions = 0;
                // A failed configuration call does not stop the subscriptions; each address is
                // tried on its own.
                foreach (string address in _subscriptions)
                {
                    var refreshed = await _channel.CallAsync<SubscriptionRefreshResponse>(
                        "subscriptions.add", new SubscriptionAddRequest { Url = address }, TimeSpan.FromSeconds(60)).ConfigureAwait(true);
                    if (refreshed.Succeeded)
                    {
                        subscriptions++;
                        imported += refreshed.Value.Imported;
                    }
                    else if (!failed)
                    {
                        SetMessage(Word(refreshed.Error), NoticeSeverity.Warning);
                        failed = true;
                    }
                }

                // Set even when everything failed, so the same text cannot be imported twice from
                // this dialog.
                _done = true;
                // After a failed call, or with nothing counted, the message from the failed call is
                // left in place rather than overwritten.
                if (!failed && (imported > 0 || subscriptions > 0 || duplicates > 0 || rejected > 0))
                    Describe(imported, duplicates, rejected, subscriptions);
                // Completed is raised only when something was added; duplicates or rejects alone
                // do not count.
                if (imported > 0 || subscriptions > 0)
                {
                    EventHandler done = Completed;
                    if (done != null) done(this, EventArgs.Empty);
                }
            }
            finally
            {
                IsBusy = false;
                // Raised after IsBusy clears, because CanImport also depends on _done, which
                // IsBusy's setter does not report.
                RaiseAll("CanImport", "IsFinished");
                ImportAll.RaiseCanExecuteChanged();
            }
        }

        /// <summary>One line listing what was added, what was already there and
        /// what could not be read — a warning when something could not be read
        /// or nothing was added at all.</summary>
        internal void Describe(int imported, int duplicates, int rejected, int subscriptions)
        {
            var parts = new List<string>();
            if (imported > 0) parts.Add(_loc.Format("Import_Added", imported));
            if (subscriptions > 0) parts.Add(_loc.Format("Import_AddedSubscriptions", subscriptions));
            if (duplicates > 0) parts.Add(_loc.Format("Import_AlreadyThere", duplicates));
            if (rejected > 0) parts.Add(_loc.Format("Import_Unreadable", rejected));

            // Only reachable when every count is zero or below; ImportAllAsync never calls it in
            // that case.
            if (parts.Count == 0)
            {
                SetMessage(_loc.Get("Import_NothingAdded"), NoticeSeverity.Warning);
                return;
            }

            // Example: 3 added and 1 unreadable gives two parts joined by a middle dot, shown as a
            // warning.
            SetMessage(string.Join("  ·  ", parts.ToArray()), rejected > 0 ? NoticeSeverity.Warning : NoticeSeverity.Ok);
        }

        private string Word(ErrorInfo error)
        {
            return TextKeys.Describe(error, _loc);
        }

        private void SetMessage(string text, NoticeSeverity severity)
        {
            _message = text ?? string.Empty;
            _severity = severity;
            RaiseAll("Message", "Severity", "HasMessage");
        }

        private readonly IServiceChannel _channel;
        private readonly Loc _loc;
        private readonly string _pasted;
        private int _configurations;
        private readonly List<string> _subscriptions = new List<string>();
        private bool _scanned;
        private bool _busy;
        private bool _done;
        private string _message = string.Empty;
        private NoticeSeverity _severity;
    }
}
