/*
 * Wraps one subscription summary as a list row and turns its fields into display text through Loc.
 * Update replaces the summary and re-raises every derived property, the same set Relocalize raises
 * after a language change, so the row refreshes in place.
 */
using System;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Brinoto.App.Infrastructure;
using Brinoto.App.Localization;
using Brinoto.App.Presentation;
using Brinoto.App.Services;
using Brinoto.Contracts.Transport;

namespace Brinoto.App.ViewModels
{
    public sealed class SubscriptionItemViewModel : ObservableObject
    {
        private readonly Loc _loc;
        private SubscriptionSummary _summary;
        private bool _refreshing;

        public SubscriptionItemViewModel(SubscriptionSummary summary, Loc loc)
        {
            if (summary == null) { throw new ArgumentNullException("summary"); }
            if (loc == null) { throw new ArgumentNullException("loc"); }
            _summary = summary;
            _loc = loc;
        }

        /// <summary>
        /// A missing id becomes an empty string, never null.
        /// </summary>
        public string Id { get { return _summary.Id ?? string.Empty; } }
        /// <summary>
        /// An unusable display name falls back to the localized "unnamed" text.
        /// </summary>
        public string Name { get { return DisplayText.SanitizeOr(_summary.DisplayName, _loc.Get("Subscription_Unnamed")); } }
        public string Host { get { return DisplayText.SanitizeOr(_summary.MaskedUrl, string.Empty); } }
        public string ServersText { get { return _loc.Format("Subscription_ServerCount", _summary.ProfileCount); } }
        public string LastRefreshedText { get { return Quantities.Moment(_summary.LastRefreshedUtc, _loc); } }

        public string ProblemText
        {
            get
            {
                // An error code outranks rejected lines. Example: code 0 with 3 rejected lines
                // gives the formatted message with 3; with both at zero the text is empty and
                // HasProblem is false.
                if (_summary.LastErrorCode != 0)
                {
                    return _loc.Get(TextKeys.Error(_summary.LastErrorCodeName), "Error_Unexpected");
                }
                return _summary.LastRejectedCount == 0
                    ? string.Empty
                    : _loc.Format("Subscription_SomeLinesUnreadable", _summary.LastRejectedCount);
            }
        }
        public bool HasProblem { get { return ProblemText.Length > 0; } }

        /// <summary>True while a refresh of this one is in flight; drives its busy state.</summary>
        public bool IsRefreshing
        {
            get { return _refreshing; }
            set { Set(ref _refreshing, value, "IsRefreshing"); }
        }

        public void Update(SubscriptionSummary summary)
        {
            // A null summary is rejected and the current one is kept.
            if (summary == null) { throw new ArgumentNullException("summary"); }
            _summary = summary;
            Relocalize();
        }

        public void Relocalize()
        {
            RaiseAll("Name", "Host", "ServersText", "LastRefreshedText", "ProblemText", "HasProblem");
        }
    }
}
