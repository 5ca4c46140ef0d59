namespace Brinoto.Service.Profiles
{
    using System;
    using System.Collections.Generic;
    using Brinoto.Core.Profiles;
    using Brinoto.Core.Profiles.Parsing;
    using Brinoto.Diagnostics.Logging;
    using Brinoto.Platform;
    using Brinoto.Platform.Storage;
    using Brinoto.Service.Ipc;

    /// <summary>
    /// The service's profile store. Loads the persisted profiles, accepts new ones after running
    /// the shared parsers, and removes them. Every change is saved through the store and then
    /// mirrored in memory under a lock, so readers always see a consistent snapshot.
    /// </summary>
    public sealed class ProfileRegistry : IProfileLookup
    {
        private readonly IProfileStore _store;
        private readonly ProfileLinkParserRegistry _parsers;
        private readonly Logger _log;
        private readonly object _gate = new object();
        private readonly List<Profile> _profiles = new List<Profile>();
        private int _unreadable;

        /// <summary>Creates a registry over the provided persistent store; the parsers default.</summary>
        public ProfileRegistry(IProfileStore store, Logger log, ProfileLinkParserRegistry parsers = null)
        {
            // The parser registry may be omitted, but the store and logger are required; both are
            // checked before any field is set.
            if (store == null) { throw new ArgumentNullException("store"); }
            if (log == null) { throw new ArgumentNullException("log"); }
            _store = store;
            _parsers = parsers ?? ProfileLinkParserRegistry.CreateDefault();
            _log = log.ForCategory("profiles");
        }

        /// <summary>Raised after the stored profiles change.</summary>
        public event EventHandler Changed;

        /// <summary>How many stored records could not be read at the last load; zero when the store was clean.</summary>
        public int UnreadableProfiles
        {
            get { lock (_gate) { return _unreadable; } }
        }

        /// <summary>How many profiles are held.</summary>
        public int Count
        {
            get { lock (_gate) { return _profiles.Count; } }
        }

        /// <summary>Loads the stored profiles; when the store cannot be read, the held list is left unchanged.</summary>
        public void Load()
        {
            IList<Profile> loaded;
            int unreadable = 0;
            try
            {
                loaded = _store.Load();
                // Only the encrypted file store reports unreadable records; any other store always
                // yields zero here.
                EncryptedFileProfileStore encrypted = _store as EncryptedFileProfileStore;
                if (encrypted != null) { unreadable = encrypted.LoadWarnings.Count; }
            }
            catch (PlatformQueryException ex)
            {
                // The read failed; the held list stays as it is.
                _log.Error("The stored servers could not be read", ex);
                // Returning before the lock keeps the previous list and count, and no Changed
                // event is raised.
                return;
            }

            // The old list is swapped for the new one under one lock, so a reader sees either the
            // old set or the new one, never a mix.
            lock (_gate)
            {
                _profiles.Clear();
                _profiles.AddRange(loaded);
                _unreadable = unreadable;
            }

            _log.Information("Stored servers loaded", new LogField("count", loaded.Count), new LogField("unreadable", unreadable));
            RaiseChanged();
        }

        /// <summary>Returns the stored profile with the id, or null when no profile has it.</summary>
        public Profile Find(string profileId)
        {
            if (string.IsNullOrEmpty(profileId)) { return null; }
            lock (_gate)
            {
                // Ids are compared ordinally, so they are case-sensitive.
                for (int i = 0; i < _profiles.Count; i++)
                {
                    if (string.Equals(_profiles[i].Id, profileId, StringComparison.Ordinal)) { return _profiles[i]; }
                }
            }

            return null;
        }

        /// <summary>A snapshot of the stored profiles.</summary>
        public IList<Profile> All()
        {
            lock (_gate)
            {
                // A copy is returned, so callers can enumerate it while other threads commit
                // changes.
                return new List<Profile>(_profiles);
            }
        }

        /// <summary>
        /// Parses a profile without storing it: the preview shows exactly what would be saved,
        /// given the same parsers.
        /// </summary>
        public ImportResult Preview(string text)
        {
            return Parse(text, "preview");
        }

        /// <summary>
        /// Parses pasted profiles and stores the ones that pass. One bad item does not prevent the
        /// others; a duplicate of an already stored profile is reported and not stored again.
        /// </summary>
        public ImportResult Add(string text)
        {
            ImportResult result = Parse(text, "manual");
            // The set starts with the stored profiles' fingerprints and grows with each accepted
            // item, so a repeat inside the same paste is also flagged as a duplicate.
            HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
            foreach (Profile p in All()) { known.Add(Fingerprint(p)); }

            List<Profile> accepted = new List<Profile>();
            foreach (ImportOutcome outcome in result.Outcomes)
            {
                if (!outcome.Succeeded) { continue; }
                // Origin is set before fingerprinting; the fingerprint does not include it, so a
                // manual copy of a subscription profile still counts as a duplicate.
                outcome.Profile.Origin = ProfileOrigin.Manual;
                if (!known.Add(Fingerprint(outcome.Profile)))
                {
                    outcome.Duplicate = true;
                    continue;
                }

                accepted.Add(outcome.Profile);
            }

            // When nothing new is accepted, the store is not written and no Changed event fires.
            if (accepted.Count > 0)
            {
                Commit(existing => { foreach (Profile p in accepted) { existing.Add(p); } });
            }

            return result;
        }

        /// <summary>
        /// A short fingerprint over the material that makes a profile a particular profile (protocol,
        /// endpoint, authentication and transport shape); secret values are part of the material,
        /// but only the SHA-256 image reaches the comparison. Two profiles with the same
        /// fingerprint are the same profile.
        /// </summary>
        internal static string Fingerprint(Profile profile)
        {
            if (profile == null) { throw new ArgumentNullException("profile"); }
            // The U+0001 separator keeps adjacent fields from running together. For example, host
            // "a" with port 11 gives different material from host "a1" with port 1. Null parts
            // join as empty strings.
            string material = string.Join(
                "\u0001",
                profile.Protocol.ToString(),
                profile.Endpoint.Host.ToLowerInvariant(),
                profile.Endpoint.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                profile.Transport.Kind.ToString(),
                profile.Transport.Path ?? string.Empty,
                profile.Transport.Host ?? string.Empty,
                profile.Transport.ServiceName ?? string.Empty,
                profile.Security.Kind.ToString(),
                profile.Security.ServerName ?? string.Empty,
                profile.Credentials.EncryptionMethod ?? string.Empty,
                profile.Credentials.Flow ?? string.Empty,
                profile.Credentials.Password.Reveal() ?? string.Empty,
                profile.Credentials.UserId.Reveal() ?? string.Empty);
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // A SHA-256 digest is 32 bytes, which Base64 encodes as 44 characters.
                return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(material)));
            }
        }

        /// <summary>
        /// Stores one fully built profile, replacing a stored one with the same id.
        /// </summary>
        public void Store(Profile profile)
        {
            if (profile == null) { throw new ArgumentNullException("profile"); }
            Commit(existing =>
            {
                // The loop walks backwards so RemoveAt does not shift unvisited entries. Every
                // entry with the id is dropped before the new one is appended, so the profile
                // moves to the end.
                for (int i = existing.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(existing[i].Id, profile.Id, StringComparison.Ordinal)) { existing.RemoveAt(i); }
                }

                existing.Add(profile);
            });
        }

        /// <summary>Removes the stored profile with the id; returns false when no profile has it.</summary>
        public bool Remove(string profileId)
        {
            if (string.IsNullOrEmpty(profileId)) { return false; }
            bool removed = false;
            Commit(existing =>
            {
                // The loop walks backwards so RemoveAt does not skip the entry after a removed
                // one. Every entry with a matching id is removed, not just the first.
                for (int i = existing.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(existing[i].Id, profileId, StringComparison.Ordinal))
                    {
                        existing.RemoveAt(i);
                        removed = true;
                    }
                }
            });

            return removed;
        }

        /// <summary>Renames a profile; returns false when the id is unknown.</summary>
        public bool Rename(string profileId, string displayName)
        {
            if (string.IsNullOrEmpty(profileId)) { return false; }
            // The name is sanitized once, outside the lock, and the same value is applied to every
            // entry with the id.
            string clean = InputGuard.SanitizeDisplayName(displayName);
            bool renamed = false;
            // The profile objects are shared between the working copy and the held list. This
            // rename changes the held objects before Save runs, so a failed Save still leaves the
            // new name in memory.
            Commit(existing =>
            {
                foreach (Profile p in existing)
                {
                    if (string.Equals(p.Id, profileId, StringComparison.Ordinal))
                    {
                        p.DisplayName = clean;
                        renamed = true;
                    }
                }
            });

            return renamed;
        }

        /// <summary>
        /// Reconciles one subscription's stored profiles with a newly parsed set. A fresh profile
        /// with the same id replaces the stored one; a stored profile of that subscription no longer
        /// in the set is removed unless it is <paramref name="retain"/>, which is kept. Returns how
        /// many stored profiles are no longer in the set, the retained one included.
        /// </summary>
        public int ReplaceSubscriptionProfiles(string subscriptionId, IList<Profile> fresh, string retain)
        {
            if (string.IsNullOrEmpty(subscriptionId)) { throw new ArgumentException("A subscription id is required.", "subscriptionId"); }
            if (fresh == null) { throw new ArgumentNullException("fresh"); }

            int removed = 0;
            Commit(existing =>
            {
                HashSet<string> freshIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (Profile p in fresh) { freshIds.Add(p.Id); }
                // The loop walks backwards so removals do not skip entries. Profiles of other
                // subscriptions are untouched.
                for (int i = existing.Count - 1; i >= 0; i--)
                {
                    Profile p = existing[i];
                    if (!string.Equals(p.SubscriptionId, subscriptionId, StringComparison.Ordinal)) { continue; }
                    // A stored profile whose id is in the fresh set is dropped here and not
                    // counted; its fresh copy is appended below.
                    if (freshIds.Contains(p.Id)) { existing.RemoveAt(i); continue; } // replaced below
                    // The retained profile stays stored but is still counted. For example, three
                    // stale profiles with one retained returns 3 while two are removed.
                    if (retain != null && string.Equals(p.Id, retain, StringComparison.Ordinal)) { removed++; continue; } // in use: kept
                    existing.RemoveAt(i);
                    removed++;
                }

                // Fresh profiles are appended in their given order after the surviving entries.
                foreach (Profile p in fresh) { existing.Add(p); }
            });

            return removed;
        }

        /// <summary>Removes every stored profile of a subscription (retaining the one in use). Returns how many were dropped.</summary>
        public int RemoveSubscriptionProfiles(string subscriptionId, string retain)
        {
            // An empty fresh set makes every profile of the subscription stale, so the returned
            // count includes the retained one.
            return ReplaceSubscriptionProfiles(subscriptionId, new List<Profile>(), retain);
        }

        /// <summary>
        /// The id of a subscription's profile: the subscription id and the entry's index.
        /// </summary>
        public static string SubscriptionProfileId(string subscriptionId, int index)
        {
            // The invariant culture keeps the index free of locale digits; subscription "s1" at
            // index 3 gives "s1-3". Ids depend on position, so reordered entries swap ids.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}-{1}", subscriptionId, index);
        }

        private ImportResult Parse(string text, string idPrefix)
        {
            ImportResult result = new ImportResult();
            // Empty input, oversized input and input with no items each report a single outcome on
            // line 1.
            if (string.IsNullOrEmpty(text))
            {
                result.Outcomes.Add(new ImportOutcome(1, Brinoto.Core.Errors.ErrorCode.ProfileNoProxies));
                return result;
            }

            // The whole text is capped at 524288 characters; each profile line is capped at 8192
            // below.
            if (text.Length > 524288)
            {
                result.Outcomes.Add(new ImportOutcome(1, Brinoto.Core.Errors.ErrorCode.InputTooLarge));
                return result;
            }

            IList<PastedItem> items = PastedText.Scan(text);
            if (items.Count == 0)
            {
                result.Outcomes.Add(new ImportOutcome(1, Brinoto.Core.Errors.ErrorCode.ProfileNoProxies));
                return result;
            }

            int profileLines = 0;
            foreach (PastedItem item in items)
            {
                // Only profile items are counted, so a line number is the position among profile
                // lines, not the line in the pasted text.
                if (item.Kind != PastedItemKind.Configuration) { continue; }
                string line = item.Text;
                profileLines++;
                if (line.Length > 8192)
                {
                    result.Outcomes.Add(new ImportOutcome(profileLines, Brinoto.Core.Errors.ErrorCode.InputTooLarge));
                    continue;
                }

                // Each attempt gets a fresh GUID id, so a preview and a later add of the same text
                // yield different ids.
                string id = idPrefix + "-" + Guid.NewGuid().ToString("N");
                ProfileParseResult parsed = _parsers.Parse(line, id);
                if (!parsed.Succeeded)
                {
                    // A failed parse without an error object is reported as "no proxies".
                    result.Outcomes.Add(new ImportOutcome(profileLines, parsed.Error == null ? Brinoto.Core.Errors.ErrorCode.ProfileNoProxies : parsed.Error.Code));
                    continue;
                }

                ImportOutcome outcome = new ImportOutcome(parsed.Profile, parsed.Warnings);
                outcome.LineNumber = profileLines;
                result.Outcomes.Add(outcome);
            }

            // Text without any profile line is reported as an empty import.
            if (profileLines == 0)
            {
                result.Outcomes.Add(new ImportOutcome(1, Brinoto.Core.Errors.ErrorCode.ProfileNoProxies));
            }

            return result;
        }

        private void Commit(Action<List<Profile>> mutate)
        {
            lock (_gate)
            {
                // The change is applied to a copy and saved before the held list is replaced. If
                // Save throws, the list in memory keeps its earlier entries and no event is
                // raised.
                List<Profile> working = new List<Profile>(_profiles);
                mutate(working);
                // Saving inside the lock keeps concurrent commits in order, so the store and the
                // list in memory agree.
                _store.Save(working);
                _profiles.Clear();
                _profiles.AddRange(working);
            }

            // The event is raised outside the lock, so handlers may call back into the registry
            // without deadlocking.
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            // Copying the delegate first means a handler removed concurrently cannot cause a null
            // call.
            EventHandler handler = Changed;
            if (handler != null) { handler(this, EventArgs.Empty); }
        }
    }
}
