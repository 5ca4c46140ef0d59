namespace Brinoto.Service.Profiles
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A short-lived cache of latency readings, keyed by profile identity.
    /// </summary>
    /// <remarks>
    /// A reading that has just been taken is reused instead of measuring again. A reading that has gone stale is
    /// discarded rather than shown, because an old number is worse than none.
    /// </remarks>
    public sealed class LatencyCache
    {
        /// <summary>How long a reading stays usable.</summary>
        public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

        private readonly Func<DateTime> _now;
        private readonly object _gate = new object();
        private readonly IDictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        /// <summary>Creates a new <see cref="LatencyCache"/> that reads the UTC clock.</summary>
        public LatencyCache()
            : this(null)
        {
        }

        /// <summary>Creates a new <see cref="LatencyCache"/> with an explicit clock, for tests.</summary>
        public LatencyCache(Func<DateTime> now)
        {
            // A null clock falls back to the UTC clock, so the default constructor and tests share
            // one path.
            _now = now ?? (() => DateTime.UtcNow);
        }

        /// <summary>Stores a reading. A null reading clears whatever was recorded for the profile.</summary>
        public void Record(string profileId, double? milliseconds)
        {
            if (string.IsNullOrEmpty(profileId))
            {
                return;
            }

            lock (_gate)
            {
                // A null reading is stored as an entry rather than removed, so a failed
                // measurement also stays cached for the lifetime.
                _entries[profileId] = new Entry(milliseconds, _now());
            }
        }

        /// <summary>Removes whatever was recorded for a profile.</summary>
        public void Forget(string profileId)
        {
            if (string.IsNullOrEmpty(profileId))
            {
                return;
            }

            lock (_gate)
            {
                _entries.Remove(profileId);
            }
        }

        /// <summary>Returns the reading for a profile, or null when there is none that is still current.</summary>
        public double? Read(string profileId)
        {
            if (string.IsNullOrEmpty(profileId))
            {
                return null;
            }

            lock (_gate)
            {
                Entry entry;
                if (!_entries.TryGetValue(profileId, out entry))
                {
                    return null;
                }

                // A reading exactly five minutes old is still returned; only one older than
                // Lifetime is dropped, e.g. measured at 12:00, read at 12:05:01 yields null.
                if (_now() - entry.MeasuredAt > Lifetime)
                {
                    // Stale entries are removed only when read, so a profile never read again
                    // keeps its entry until forgotten or overwritten.
                    _entries.Remove(profileId);
                    return null;
                }

                return entry.Milliseconds;
            }
        }

        private struct Entry
        {
            internal readonly double? Milliseconds;
            internal readonly DateTime MeasuredAt;

            internal Entry(double? milliseconds, DateTime measuredAt)
            {
                Milliseconds = milliseconds;
                MeasuredAt = measuredAt;
            }
        }
    }
}
