/*
 * Keeps the list of subscriptions in memory and in the store, and turns each fetched subscription
 * into catalog profiles. Add and Refresh both go through FetchAndReconcile. It fetches the
 * revealed address, decodes the body, rebuilds each decoded profile with an id taken from the
 * subscription id and its one-based position, and hands the whole set to the registry to replace
 * what the subscription produced before. The list of records is guarded by one lock, and Add,
 * Refresh and Remove save a copy of the whole list to the store. The records themselves are
 * updated in place with the outcome of each fetch.
 */
namespace Brinoto.Service.Subscriptions
{
    using System;
    using System.Collections.Generic;
    using Brinoto.Core.Connection;
    using Brinoto.Core.Errors;
    using Brinoto.Core.Profiles;
    using Brinoto.Core.Profiles.Parsing;
    using Brinoto.Core.Secrets;
    using Brinoto.Core.Subscriptions;
    using Brinoto.Diagnostics.Logging;
    using Brinoto.Platform;
    using Brinoto.Platform.Storage;
    using Brinoto.Platform.Subscriptions;
    using Brinoto.Service.Profiles;

    /// <summary>The outcome of adding or refreshing a subscription.</summary>
    public sealed class RefreshResult
    {
        /// <summary>Creates a new <see cref="RefreshResult"/>.</summary>
        public RefreshResult()
        {
            // Starts empty so callers can enumerate it even when the refresh failed before
            // decoding.
            Rejections = new List<ImportOutcome>();
        }

        /// <summary>The subscription that was fetched.</summary>
        public SubscriptionRecord Record { get; set; }

        /// <summary>The number of profiles the subscription produced.</summary>
        public int Imported { get; set; }

        /// <summary>The number of lines that were refused.</summary>
        public int Rejected { get; set; }

        /// <summary>The number of profiles that were removed from the catalog.</summary>
        public int Removed { get; set; }

        /// <summary>Whether the active profile was kept although the subscription no longer lists it.</summary>
        public bool ActiveProfileRetained { get; set; }

        /// <summary>The failure code, or <see cref="ErrorCode.None"/>.</summary>
        public ErrorCode Failure { get; set; }

        /// <summary>The HTTP status the server answered with, when the fetch failed on one.</summary>
        public string HttpStatus { get; set; }

        /// <summary>The refused lines, in order.</summary>
        public IList<ImportOutcome> Rejections { get; private set; }

        /// <summary>Whether the subscription was fetched and reconciled.</summary>
        public bool Succeeded
        {
            // Failure is None on a new result, so a result counts as succeeded until some step
            // sets a code.
            get { return Failure == ErrorCode.None; }
        }
    }

    /// <summary>
    /// Owns the subscriptions and reconciles the profiles they produce with the catalog.
    /// </summary>
    /// <remarks>
    /// A refresh replaces the subscription's profiles as a whole and keeps the running one connected when its
    /// server is still there. A subscription that cannot be refreshed keeps the profiles it produced before.
    /// </remarks>
    public sealed class SubscriptionService
    {
        private readonly ISubscriptionStore _store;
        private readonly ISubscriptionFetcher _fetcher;
        private readonly ProfileRegistry _profiles;
        private readonly SubscriptionDecoder _decoder;
        private readonly Logger _log;
        private readonly object _gate = new object();
        /// <summary>
        /// Every read or change of this list in the service takes _gate.
        /// </summary>
        private readonly List<SubscriptionRecord> _records = new List<SubscriptionRecord>();

        /// <summary>Creates a new <see cref="SubscriptionService"/>.</summary>
        public SubscriptionService(ISubscriptionStore store, ISubscriptionFetcher fetcher, ProfileRegistry profiles, Logger log, SubscriptionDecoder decoder = null)
        {
            if (store == null) { throw new ArgumentNullException("store"); }
            if (fetcher == null) { throw new ArgumentNullException("fetcher"); }
            if (profiles == null) { throw new ArgumentNullException("profiles"); }
            if (log == null) { throw new ArgumentNullException("log"); }

            _store = store;
            _fetcher = fetcher;
            _profiles = profiles;
            // A default decoder is created when the caller passes none.
            _decoder = decoder ?? SubscriptionDecoder.CreateDefault();
            // All logging in this service goes through the logger returned for the "subscriptions"
            // category.
            _log = log.ForCategory("subscriptions");
        }

        /// <summary>Reads the stored subscriptions.</summary>
        public void Load()
        {
            IList<SubscriptionRecord> stored;
            try
            {
                stored = _store.Load();
            }
            catch (PlatformQueryException ex)
            {
                _log.Error("The stored subscriptions could not be read", ex);
                // A store that cannot be read leaves the records already in memory as they were;
                // the failure is only logged.
                return;
            }

            lock (_gate)
            {
                // Replaces rather than merges, so a second Load does not duplicate records.
                _records.Clear();
                _records.AddRange(stored);
            }

            _log.Information("Stored subscriptions loaded", new LogField("count", stored.Count));
        }

        /// <summary>Every subscription.</summary>
        public IList<SubscriptionRecord> All()
        {
            lock (_gate)
            {
                // Returns a copy so callers can enumerate it while other calls add or remove
                // records.
                return new List<SubscriptionRecord>(_records);
            }
        }

        /// <summary>The standing a profile's subscription gives its line, on the live usage information.</summary>
        /// <remarks>A profile the user added, or one whose subscription is unknown, has no standing.</remarks>
        public SubscriptionStanding StandingOf(Profile profile)
        {
            if (profile == null)
            {
                return SubscriptionStanding.Unknown;
            }

            // Find returns null for a null or empty id, so a profile with no subscription id ends
            // up Unknown.
            var record = Find(profile.SubscriptionId);
            if (record == null || record.Usage == null)
            {
                return SubscriptionStanding.Unknown;
            }

            // Evaluated against the current UTC time on each call, so the standing can change
            // between calls without a refresh.
            return record.Usage.StandingAt(DateTime.UtcNow);
        }

        /// <summary>Finds a subscription by id.</summary>
        public SubscriptionRecord Find(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            lock (_gate)
            {
                // Linear ordinal search; the first record with a matching id wins.
                foreach (var record in _records)
                {
                    if (string.Equals(record.Id, id, StringComparison.Ordinal))
                    {
                        return record;
                    }
                }
            }

            return null;
        }

        /// <summary>Adds a subscription and fetches it for the first time.</summary>
        public RefreshResult Add(string url, string displayName, string activeProfileId)
        {
            var result = new RefreshResult();
            Uri parsed;
            var urlError = SubscriptionUrlValidator.Validate(url, out parsed);
            if (urlError != null)
            {
                result.Failure = urlError.Code;
                _log.Warning("A subscription address was refused", new LogField("code", urlError.Code));
                return result;
            }

            // The new id is a GUID in "N" format (32 hex digits, no hyphens). The trimmed address
            // is kept as a Secret, and the logs in this service show only MaskedAddress.
            var record = new SubscriptionRecord(Guid.NewGuid().ToString("N"), new Secret(url.Trim()));
            // Falls back to the masked address when sanitizing gives null.
            record.DisplayName = InputGuard.SanitizeDisplayName(displayName) ?? record.MaskedAddress;

            // Reconciling happens before the record joins the list, so a failed first fetch leaves
            // no record in memory or in the store.
            var refreshed = FetchAndReconcile(record, activeProfileId);
            if (!refreshed.Succeeded)
            {
                return refreshed;
            }

            lock (_gate)
            {
                _records.Add(record);
                // The store receives a copy of the whole list taken under the lock.
                _store.Save(new List<SubscriptionRecord>(_records));
            }

            _log.Information(
                "A subscription was added",
                new LogField("id", record.Id),
                new LogField("host", record.MaskedAddress),
                new LogField("servers", refreshed.Imported));
            return refreshed;
        }

        /// <summary>Fetches a subscription again and reconciles its profiles.</summary>
        public RefreshResult Refresh(string subscriptionId, string activeProfileId)
        {
            var record = Find(subscriptionId);
            if (record == null)
            {
                // An unknown id fails without touching the store.
                return new RefreshResult { Failure = ErrorCode.SubscriptionNotFound };
            }

            var result = FetchAndReconcile(record, activeProfileId);
            lock (_gate)
            {
                // Saved even when the refresh failed, so the LastError just written to the record
                // is stored too.
                _store.Save(new List<SubscriptionRecord>(_records));
            }

            return result;
        }

        /// <summary>Removes a subscription and every profile it produced.</summary>
        public bool Remove(string subscriptionId, string activeProfileId)
        {
            var record = Find(subscriptionId);
            if (record == null)
            {
                return false;
            }

            // The subscription's profiles are removed before its record is dropped. The active id
            // is passed along with them.
            _profiles.RemoveSubscriptionProfiles(record.Id, activeProfileId);

            lock (_gate)
            {
                _records.Remove(record);
                _store.Save(new List<SubscriptionRecord>(_records));
            }

            _log.Information("A subscription was removed", new LogField("id", record.Id));
            return true;
        }

        /// <summary>The number of profiles a subscription currently produces.</summary>
        public int ProfileCount(string subscriptionId)
        {
            var count = 0;
            foreach (var profile in _profiles.All())
            {
                // Ordinal comparison; a null subscriptionId matches every profile whose
                // SubscriptionId is null.
                if (string.Equals(profile.SubscriptionId, subscriptionId, StringComparison.Ordinal))
                {
                    count++;
                }
            }

            return count;
        }

        private RefreshResult FetchAndReconcile(SubscriptionRecord record, string activeProfileId)
        {
            var result = new RefreshResult { Record = record };

            // The address is revealed only here, for the fetch itself.
            var fetched = _fetcher.Fetch(record.Address.Reveal());
            if (!fetched.Succeeded)
            {
                // A failure without an error object falls back to SubscriptionFetchFailed.
                // Returning here leaves the profiles the subscription produced before untouched.
                record.LastError = fetched.Error == null ? ErrorCode.SubscriptionFetchFailed : fetched.Error.Code;
                result.Failure = record.LastError;

                string status;
                // The HTTP status is copied only when the fetcher's error carries a "status"
                // argument.
                if (fetched.Error != null && fetched.Error.Arguments.TryGetValue("status", out status))
                {
                    result.HttpStatus = status;
                }

                _log.Warning(
                    "A subscription could not be fetched",
                    new LogField("id", record.Id),
                    new LogField("host", record.MaskedAddress),
                    new LogField("code", record.LastError));
                return result;
            }

            var decoded = _decoder.Decode(fetched.Body, record.Id);
            if (!decoded.Succeeded)
            {
                // Same fallback as a failed fetch, with SubscriptionContentInvalid. No profile is
                // replaced when the content cannot be decoded.
                record.LastError = decoded.Error == null ? ErrorCode.SubscriptionContentInvalid : decoded.Error.Code;
                result.Failure = record.LastError;
                return result;
            }

            var kept = new List<Profile>();
            for (var index = 0; index < decoded.Profiles.Count; index++)
            {
                // Ids follow position, not content. For example, the third decoded profile gets
                // SubscriptionProfileId(record.Id, 3).
                kept.Add(Rebuild(decoded.Profiles[index], ProfileRegistry.SubscriptionProfileId(record.Id, index + 1), record.Id));
            }

            var activeRetained = false;
            // The active id is handed to the registry only when that profile exists and belongs to
            // this subscription. Otherwise null is passed.
            if (!string.IsNullOrEmpty(activeProfileId))
            {
                var current = _profiles.Find(activeProfileId);
                activeRetained = current != null && string.Equals(current.SubscriptionId, record.Id, StringComparison.Ordinal);
            }

            // The registry's return value becomes the result's Removed count.
            var removed = _profiles.ReplaceSubscriptionProfiles(record.Id, kept, activeRetained ? activeProfileId : null);

            // The refresh time is set first because the usage parse below is given that same time.
            record.LastRefreshedUtc = DateTime.UtcNow;
            record.LastRejectedCount = decoded.RejectedLines.Count;
            record.LastError = ErrorCode.None;
            record.Usage = SubscriptionUsage.TryParse(fetched.UserInfo, record.LastRefreshedUtc.Value);

            result.Imported = kept.Count;
            result.Rejected = decoded.RejectedLines.Count;
            result.Removed = removed;
            // Example: the active profile was made for position 5, and now only 3 lines decode.
            // kept then holds positions 1 to 3 and not the active id, so the flag is true.
            result.ActiveProfileRetained = activeRetained && !ContainsId(kept, activeProfileId);

            foreach (var rejection in decoded.RejectedLines)
            {
                result.Rejections.Add(new ImportOutcome(rejection.LineNumber, rejection.Code));
            }

            _log.Information(
                "A subscription was refreshed",
                new LogField("id", record.Id),
                new LogField("host", record.MaskedAddress),
                new LogField("imported", result.Imported),
                new LogField("rejected", result.Rejected),
                new LogField("removed", removed));
            return result;
        }

        /// <summary>
        /// Linear ordinal search over the rebuilt profiles.
        /// </summary>
        private static bool ContainsId(IList<Profile> profiles, string id)
        {
            foreach (var profile in profiles)
            {
                if (string.Equals(profile.Id, id, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a new profile under the given id. It copies the protocol, endpoint, transport,
        /// security and credentials, sanitizes the display name and marks the origin as this
        /// subscription.
        /// </summary>
        private static Profile Rebuild(Profile source, string id, string subscriptionId)
        {
            var profile = new Profile(id, source.Protocol, source.Endpoint);
            profile.DisplayName = InputGuard.SanitizeDisplayName(source.DisplayName);
            profile.Transport = source.Transport;
            profile.Security = source.Security;
            profile.Credentials = source.Credentials;
            profile.Origin = ProfileOrigin.Subscription;
            profile.SubscriptionId = subscriptionId;
            return profile;
        }
    }
}
