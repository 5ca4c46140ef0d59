using System;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;

namespace Brinoto.App.ViewModels
{
    /// <summary>
    /// One heading in the server list: a subscription, a subscription that is
    /// no longer known, or the "local" heading above entries that did not
    /// come from any.
    /// </summary>
    public sealed class ProfileGroupViewModel : ObservableObject
    {
        public ProfileGroupViewModel(Loc loc)
        {
            if (loc == null) throw new ArgumentNullException("loc");
            _loc = loc;
        }

        public ProfileGroupViewModel(SubscriptionItemViewModel subscription, Loc loc)
            : this(loc)
        {
            if (subscription == null) throw new ArgumentNullException("subscription");
            _subscription = subscription;
            // The spinner follows the subscription's own refresh, which starts and ends elsewhere.
            subscription.PropertyChanged += delegate(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "IsRefreshing") Raise("IsRefreshing");
            };
        }

        public ProfileGroupViewModel(string subscriptionId, Loc loc)
            : this(loc)
        {
            // Empty is refused as well as null, because a null identifier is what marks the local
            // heading.
            if (String.IsNullOrEmpty(subscriptionId)) throw new ArgumentNullException("subscriptionId");
            _orphanSubscriptionId = subscriptionId;
        }

        public ProfilesViewModel Owner { get; set; }

        /// <summary>
        /// The subscription, or null for the local heading and for an entry whose
        /// subscription has since been removed.
        /// </summary>
        public SubscriptionItemViewModel Subscription { get { return _subscription; } }

        /// <summary>
        /// The identifier <see cref="Subscription"/> is held under, whether or
        /// not the view-model itself still exists.
        /// </summary>
        public string SubscriptionId { get { return _subscription == null ? _orphanSubscriptionId : _subscription.Id; } }

        /// <summary>
        /// True for the heading shown above entries with no subscription — the
        /// local ones.
        /// </summary>
        public bool IsLocal { get { return _subscription == null && _orphanSubscriptionId == null; } }

        public string Title
        {
            get
            {
                if (_subscription != null) return _subscription.Name;
                // The orphan heading uses one generic title; its identifier is kept for acting on
                // it, not for display.
                if (_orphanSubscriptionId != null) return _loc.Get("Servers_GroupUnknownSubscription");
                return _loc.Get("Servers_GroupLocal");
            }
        }

        /// <summary>
        /// The subscription's address, shown beneath its name.
        /// </summary>
        public string Address { get { return _subscription == null ? string.Empty : _subscription.Host; } }

        /// <summary>
        /// True when there is an address to show.
        /// </summary>
        public bool HasAddress { get { return !String.IsNullOrEmpty(Address); } }

        /// <summary>
        /// How long ago the list was last brought up to date, as the
        /// subscription words it.
        /// </summary>
        public string LastRefreshedText { get { return _subscription == null ? string.Empty : _subscription.LastRefreshedText; } }

        /// <summary>
        /// The problem to show, already worded in this window's language, or
        /// empty when the list is well.
        /// </summary>
        public string ProblemText { get { return _subscription == null ? string.Empty : _subscription.ProblemText; } }

        public bool HasProblem { get { return _subscription != null && _subscription.HasProblem; } }

        public bool IsRefreshing { get { return _subscription != null && _subscription.IsRefreshing; } }

        public int Count
        {
            get { return _count; }
            set
            {
                if (Set(ref _count, value)) Raise("CountText");
            }
        }

        /// <summary>
        /// The count drawn at the heading's right, as a bare number.
        /// </summary>
        public string CountText { get { return _count.ToString(System.Globalization.CultureInfo.CurrentCulture); } }

        public bool IsCollapsed
        {
            get { return _collapsed; }
            set
            {
                if (Set(ref _collapsed, value))
                {
                    ProfilesViewModel owner = Owner;
                    // Collapsing changes which rows are listed, so the owner rebuilds them; before
                    // an owner is set only the flag changes.
                    if (owner != null) owner.RebuildRows();
                }
            }
        }

        /// <summary>Re-reads every wording this heading carries, against the
        /// window's current text source.</summary>
        public void Relocalize()
        {
            RaiseAll("Title", "Address", "HasAddress", "LastRefreshedText", "ProblemText", "HasProblem", "IsRefreshing", "CountText");
        }

        /// <summary>
        /// Whether the heading's title contains the given text. Blank text
        /// matches every heading.
        /// </summary>
        public bool Matches(string text)
        {
            if (String.IsNullOrEmpty(text)) return true;
            string needle = text.Trim();
            // A needle of spaces alone trims to empty and matches, the same as blank text.
            return needle.Length == 0 || Title.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private readonly Loc _loc;
        private readonly SubscriptionItemViewModel _subscription;

        // The identifier of a subscription that is no longer known, kept so the
        // heading can still be acted on.
        private readonly string _orphanSubscriptionId;

        private bool _collapsed;
        private int _count;
    }
}
