/*
 * Keeps one in-memory name server preference, loaded from and saved through a persistent store,
 * and hands it out through Current under a lock. Before Load runs, or when the stored value cannot
 * be read, Current reports DnsPreference.Default. Update saves to the store before it changes the
 * value in memory, so a failed save keeps the previous preference in force and returns false.
 */
using System;
using Brinoto.Core.Network;
using Brinoto.Diagnostics.Logging;
using Brinoto.Platform;
using Brinoto.Platform.Storage;

namespace Brinoto.Service.Dns
{
    /// <summary>Holds the name server preference for this service instance and signals when it changes.</summary>
    public sealed class DnsPreferenceRegistry : IDnsPreferenceSource
    {
        private readonly IDnsPreferenceStore _store;
        private readonly Logger _log;
        /// <summary>
        /// Guards _current only; the store calls run outside it, so a slow load or save does not
        /// block readers of Current.
        /// </summary>
        private readonly object _gate = new object();
        private DnsPreference _current = DnsPreference.Default;

        public DnsPreferenceRegistry(IDnsPreferenceStore store, Logger log)
        {
            if (store == null) { throw new ArgumentNullException("store"); }
            if (log == null) { throw new ArgumentNullException("log"); }
            _store = store;
            _log = log;
        }

        public DnsPreference Current
        {
            get
            {
                lock (_gate)
                {
                    return _current;
                }
            }
        }

        /// <summary>Loads the persisted preference. A failure leaves the defaults in place.</summary>
        public void Load()
        {
            DnsPreference loaded;
            try
            {
                // Only PlatformQueryException is caught here; any other exception from the store
                // leaves _current unchanged and reaches the caller.
                loaded = _store.Load();
            }
            catch (PlatformQueryException exception)
            {
                _log.Warning("The stored name server preference could not be read; automatic is used", new LogField("detail", exception.Message));
                loaded = DnsPreference.Default;
            }
            lock (_gate)
            {
                _current = loaded;
            }
            _log.Information("Name server preference loaded", new LogField("manual", loaded.ManualEnabled), new LogField("mode", loaded.Mode), new LogField("effective", loaded.EffectiveMode));
        }

        /// <summary>Stores a new preference. Returns true on success.</summary>
        public bool Update(DnsPreference preference)
        {
            if (preference == null) { throw new ArgumentNullException("preference"); }
            try
            {
                // Saving first means memory and store agree after a success, and a failed save
                // leaves the old preference current.
                _store.Save(preference);
            }
            catch (PlatformQueryException exception)
            {
                _log.Warning("The name server preference could not be stored", new LogField("detail", exception.Message));
                return false;
            }
            lock (_gate)
            {
                _current = preference;
            }
            _log.Information("Name server preference changed", new LogField("manual", preference.ManualEnabled), new LogField("mode", preference.Mode), new LogField("effective", preference.EffectiveMode), new LogField("permitsNetworkDns", preference.PermitsNetworkDns));
            return true;
        }
    }
}
