/*
 * Saves and loads subscription records as one JSON document. Each record's address is protected
 * and stored as Base64, while the other fields stay readable. Save maps the records inline,
 * serialises the whole document, then writes a staging file and swaps it in. Load reads the file,
 * checks the schema and rebuilds each entry through TryMaterialize. Entries that cannot be rebuilt
 * are dropped and reported in a warning list that is cleared at the start of each load. Unlike the
 * profile store, null values are left out of the file and dates are handled as UTC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Brinoto.Core.Secrets;
using Brinoto.Core.Subscriptions;
using Brinoto.Platform.Secrets;
using Newtonsoft.Json;

namespace Brinoto.Platform.Storage
{
    using SubscriptionRecord = Brinoto.Core.Subscriptions.SubscriptionRecord;

    /// <summary>
    /// Persists subscription records as JSON, encrypting only the source address with the installed
    /// <see cref="ISecretProtector"/>; the label and refresh metadata stay readable for diagnostics.
    /// </summary>
    public sealed class EncryptedFileSubscriptionStore : ISubscriptionStore
    {
        /// <summary>Document schema. Bumped if the on-disk shape changes incompatibly.</summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Used both as the store file and as the base of the ".tmp" staging sibling.
        /// </summary>
        private readonly string _path;
        private readonly ISecretProtector _protector;
        /// <summary>
        /// Filled only by TryMaterialize during Load, and cleared at the start of each Load.
        /// </summary>
        private readonly IList<string> _loadWarnings = new List<string>();

        /// <param name="path">The subscription document path.</param>
        /// <param name="protector">Encrypts source addresses at rest.</param>
        public EncryptedFileSubscriptionStore(string path, ISecretProtector protector)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("A path is required.", "path");
            }
            if (protector == null)
            {
                throw new ArgumentNullException("protector");
            }
            _path = path;
            _protector = protector;
        }

        /// <summary>Records that were present on disk but could not be materialised during the last load.</summary>
        public IList<string> LoadWarnings
        {
            // Returns a copy, so callers see a snapshot of the last load and cannot change the
            // internal list.
            get { return new List<string>(_loadWarnings); }
        }

        /// <inheritdoc />
        public IList<SubscriptionRecord> Load()
        {
            // Cleared first, so a missing file also ends with no warnings.
            _loadWarnings.Clear();

            // A missing file counts as having no subscriptions, not as an error.
            if (!System.IO.File.Exists(_path))
            {
                return new List<SubscriptionRecord>();
            }

            string text;
            try
            {
                text = System.IO.File.ReadAllText(_path, new UTF8Encoding(false));
            }
            catch (IOException exception)
            {
                throw new PlatformQueryException("The subscription store could not be read.", exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new PlatformQueryException("The subscription store could not be read.", exception);
            }

            SubscriptionStoreDocument document;
            try
            {
                // A whitespace-only file or the literal null gives a null document, which the next
                // check rejects.
                document = JsonConvert.DeserializeObject<SubscriptionStoreDocument>(text, CreateSettings());
            }
            catch (JsonException exception)
            {
                throw new PlatformQueryException("The subscription store is not valid JSON.", exception);
            }

            if (document == null)
            {
                throw new PlatformQueryException("The subscription store is empty or malformed.");
            }
            // Only newer schemas are refused. A missing SchemaVersion reads as 0 and is accepted.
            if (document.SchemaVersion > CurrentSchemaVersion)
            {
                throw new PlatformQueryException(string.Format(
                    CultureInfo.InvariantCulture,
                    "The subscription store uses schema version {0}; this build understands up to {1}.",
                    document.SchemaVersion,
                    CurrentSchemaVersion));
            }

            List<SubscriptionRecord> records = new List<SubscriptionRecord>();
            // Only an explicit null list gets here, since the constructor otherwise supplies an
            // empty one.
            if (document.Subscriptions == null)
            {
                return records;
            }

            foreach (StoredSubscription stored in document.Subscriptions)
            {
                SubscriptionRecord record = TryMaterialize(stored);
                if (record != null)
                {
                    records.Add(record);
                }
            }
            return records;
        }

        /// <inheritdoc />
        public void Save(IList<SubscriptionRecord> subscriptions)
        {
            // A null list throws here, whereas the in-memory store treats null as empty.
            if (subscriptions == null)
            {
                throw new ArgumentNullException("subscriptions");
            }

            SubscriptionStoreDocument document = new SubscriptionStoreDocument();
            document.SchemaVersion = CurrentSchemaVersion;
            foreach (SubscriptionRecord record in subscriptions)
            {
                StoredSubscription stored = new StoredSubscription();
                stored.Id = record.Id;
                stored.DisplayName = record.DisplayName;
                // An empty address is stored as null and is then left out of the file. The next
                // Load skips such a record with the "had no address" warning.
                stored.ProtectedAddress = record.Address.IsEmpty
                    ? null
                    : Convert.ToBase64String(_protector.Protect(new UTF8Encoding(false).GetBytes(record.Address.Reveal())));
                stored.LastRefreshedUtc = record.LastRefreshedUtc;
                stored.LastRejectedCount = record.LastRejectedCount;
                // The error is stored as its integer value, not as a name. Load maps any integer
                // that is not a defined ErrorCode back to None.
                stored.LastErrorCode = (int)record.LastError;
                // With no usage snapshot, all usage fields stay null and are left out of the JSON.
                if (record.Usage != null)
                {
                    stored.UsageUploadBytes = record.Usage.UploadBytes;
                    stored.UsageDownloadBytes = record.Usage.DownloadBytes;
                    stored.UsageTotalBytes = record.Usage.TotalBytes;
                    stored.UsageExpiresUtc = record.Usage.ExpiresUtc;
                    stored.UsageReportedAtUtc = record.Usage.ReportedAtUtc;
                }
                document.Subscriptions.Add(stored);
            }

            // The document is serialised, and every address protected, before any file is touched.
            // A failure here leaves the existing store unchanged.
            string text = JsonConvert.SerializeObject(document, Formatting.Indented, CreateSettings());

            try
            {
                string directory = System.IO.Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Write the whole document to a sibling first, then replace: a crash mid-save can never
                // leave a half-written subscription store behind.
                string staging = _path + ".tmp";
                System.IO.File.WriteAllText(staging, text, new UTF8Encoding(false));

                // File.Move does not overwrite on this framework, so an existing store is swapped
                // with File.Replace and is never absent; a first save simply moves the file in.
                if (System.IO.File.Exists(_path))
                {
                    // Passing null as the backup name means no backup of the old store is kept.
                    System.IO.File.Replace(staging, _path, null);
                }
                else
                {
                    // Taken only on the first save, when there is no store to replace.
                    System.IO.File.Move(staging, _path);
                }
            }
            catch (IOException exception)
            {
                throw new PlatformQueryException("The subscription store could not be written.", exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new PlatformQueryException("The subscription store could not be written.", exception);
            }
        }

        /// <summary>
        /// Requires an id and a non-empty protected address, then decrypts the address, refusing
        /// one that decrypts to an empty string. Only after that are the remaining fields copied,
        /// so each rejected entry adds exactly one warning.
        /// </summary>
        private SubscriptionRecord TryMaterialize(StoredSubscription stored)
        {
            if (stored == null || string.IsNullOrEmpty(stored.Id))
            {
                _loadWarnings.Add("A stored subscription had no identifier and was skipped.");
                return null;
            }
            if (string.IsNullOrEmpty(stored.ProtectedAddress))
            {
                _loadWarnings.Add("Subscription " + stored.Id + " had no address and was skipped.");
                return null;
            }

            string address;
            try
            {
                byte[] encrypted = Convert.FromBase64String(stored.ProtectedAddress);
                // FormatException comes from the Base64 step and PlatformQueryException from
                // Unprotect. Any other exception escapes and fails the whole Load.
                address = new UTF8Encoding(false).GetString(_protector.Unprotect(encrypted));
            }
            catch (FormatException)
            {
                _loadWarnings.Add("Subscription " + stored.Id + " held a malformed address and was skipped.");
                return null;
            }
            catch (PlatformQueryException)
            {
                _loadWarnings.Add("Subscription " + stored.Id + " could not be decrypted and was skipped.");
                return null;
            }

            // An address that decrypts but is empty is treated exactly like no address at all: such a record has
            // no way to refresh, so it is skipped rather than kept as an unusable shell.
            if (string.IsNullOrEmpty(address))
            {
                _loadWarnings.Add("Subscription " + stored.Id + " decrypted to nothing and was skipped.");
                return null;
            }

            SubscriptionRecord record = new SubscriptionRecord(stored.Id, new Secret(address));
            record.DisplayName = stored.DisplayName;
            record.LastRefreshedUtc = stored.LastRefreshedUtc;
            record.LastRejectedCount = stored.LastRejectedCount;
            // Usage is restored only when a report time was stored. Byte counts without a report
            // time are dropped.
            if (stored.UsageReportedAtUtc.HasValue)
            {
                record.Usage = new SubscriptionUsage
                {
                    UploadBytes = stored.UsageUploadBytes,
                    DownloadBytes = stored.UsageDownloadBytes,
                    TotalBytes = stored.UsageTotalBytes,
                    ExpiresUtc = stored.UsageExpiresUtc,
                    ReportedAtUtc = stored.UsageReportedAtUtc.Value
                };
            }
            // An integer with no matching ErrorCode member is replaced by ErrorCode.None.
            record.LastError = Enum.IsDefined(typeof(Brinoto.Core.Errors.ErrorCode), stored.LastErrorCode)
                ? (Brinoto.Core.Errors.ErrorCode)stored.LastErrorCode
                : Brinoto.Core.Errors.ErrorCode.None;
            return record;
        }

        private static JsonSerializerSettings CreateSettings()
        {
            // Each call builds a new settings object. Null properties are left out when writing,
            // and dates are converted to UTC both when writing and when reading.
            return new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc
            };
        }
    }

    internal sealed class SubscriptionStoreDocument
    {
        public SubscriptionStoreDocument()
        {
            // Starts with an empty list so Save can add entries directly.
            Subscriptions = new List<StoredSubscription>();
        }

        public int SchemaVersion { get; set; }
        public IList<StoredSubscription> Subscriptions { get; set; }
    }

    internal sealed class StoredSubscription
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Base64 of the protected UTF-8 address; null or absent when the record had no address.
        /// </summary>
        public string ProtectedAddress { get; set; }
        public DateTime? LastRefreshedUtc { get; set; }
        public int LastRejectedCount { get; set; }
        /// <summary>
        /// Holds the ErrorCode cast to int; reads as 0 when the property is missing.
        /// </summary>
        public int LastErrorCode { get; set; }

        // The usage snapshot is non-sensitive (byte counts and two timestamps), so it lives outside the
        // encrypted address and survives a restart.
        public long? UsageUploadBytes { get; set; }
        public long? UsageDownloadBytes { get; set; }
        public long? UsageTotalBytes { get; set; }
        public DateTime? UsageExpiresUtc { get; set; }
        /// <summary>
        /// Its presence alone decides whether Load rebuilds a usage snapshot.
        /// </summary>
        public DateTime? UsageReportedAtUtc { get; set; }
    }
}
