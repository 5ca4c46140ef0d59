/*
 * Saves and loads the profile list as one indented JSON document. On save, Dehydrate flattens each
 * Profile into a StoredProfile and turns its user id and password into a single Base64 blob
 * through the protector. On load, the text is read, deserialised and checked against the schema
 * version, and then TryMaterialize rebuilds each entry, calling TryRestoreCredentials last. An
 * entry that fails any check is dropped and a message is added to the warning list. That list is
 * cleared at the start of each Load and is shared by both rebuild helpers. CreateSettings supplies
 * the same serializer settings to the outer document and to the inner credential JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Brinoto.Core.Profiles;
using Brinoto.Core.Secrets;
using Brinoto.Platform.Secrets;
using Newtonsoft.Json;

namespace Brinoto.Platform.Storage
{
    /// <summary>
    /// Persists the profile repository as a single JSON document, encrypting only the secret-bearing fragment
    /// of each profile through the installed <see cref="ISecretProtector"/>.
    /// </summary>
    /// <remarks>
    /// Two decisions shape the format.
    ///
    /// First, structure and sensitivity are kept apart. An opaque blob is a single point of corruption: one bad
    /// byte, and the list of profiles with it -- including non-secret fields -- is gone. Here endpoint, protocol
    /// mode, transport, TLS, and display name stay as plaintext JSON, and only the credentials object is
    /// protected. A corrupt credential blob then costs one profile rather than the whole inventory.
    ///
    /// Second, the document is serialised in full, written to a sibling file, and only then does the sibling
    /// replace the original, so a half-written document never takes the place of the store.
    ///
    /// Load is deliberately lenient about content. A profile whose protector refuses to unprotect it is skipped
    /// and reported through <see cref="LoadWarnings"/> rather than failing the whole load; genuine I/O or JSON
    /// failure still throws.
    /// </remarks>
    public sealed class EncryptedFileProfileStore : IProfileStore
    {
        /// <summary>Document schema. Bumped if the on-disk shape changes incompatibly.</summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Used both as the store file and as the base of the ".tmp" staging sibling that Save
        /// writes first.
        /// </summary>
        private readonly string _path;
        private readonly ISecretProtector _protector;
        /// <summary>
        /// Filled only during Load, by TryMaterialize and TryRestoreCredentials; Save leaves it
        /// untouched, so after a save it still describes the previous load.
        /// </summary>
        private readonly IList<string> _loadWarnings = new List<string>();

        /// <param name="path">The profile document path.</param>
        /// <param name="protector">Encrypts credential blocks at rest.</param>
        public EncryptedFileProfileStore(string path, ISecretProtector protector)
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

        /// <summary>Profiles that were present on disk but could not be materialised during the last load.</summary>
        public IList<string> LoadWarnings
        {
            // Returns a copy, so callers get a snapshot and cannot add to or clear the store's own
            // list.
            get { return new List<string>(_loadWarnings); }
        }

        /// <inheritdoc />
        public IList<Profile> Load()
        {
            // Cleared before anything else, so an early return for a missing file also reports no
            // warnings.
            _loadWarnings.Clear();

            // A missing file counts as an empty store, not an error, which lets the first run
            // start with no profiles.
            if (!System.IO.File.Exists(_path))
            {
                return new List<Profile>();
            }

            string text;
            try
            {
                // Uses the same BOM-less UTF-8 encoding that Save writes with.
                text = System.IO.File.ReadAllText(_path, new UTF8Encoding(false));
            }
            catch (IOException exception)
            {
                // Both kinds of read failure are wrapped in one exception type, and the original
                // is kept as the inner exception.
                throw new PlatformQueryException("The profile store could not be read.", exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new PlatformQueryException("The profile store could not be read.", exception);
            }

            ProfileStoreDocument document;
            try
            {
                // A whitespace-only file or the literal null deserialises to null rather than
                // throwing, and the next check catches that.
                document = JsonConvert.DeserializeObject<ProfileStoreDocument>(text, CreateSettings());
            }
            catch (JsonException exception)
            {
                throw new PlatformQueryException("The profile store is not valid JSON.", exception);
            }

            if (document == null)
            {
                throw new PlatformQueryException("The profile store is empty or malformed.");
            }

            // Only newer schemas are refused. A document with no SchemaVersion property reads as 0
            // and is accepted.
            if (document.SchemaVersion > CurrentSchemaVersion)
            {
                throw new PlatformQueryException(string.Format(
                    CultureInfo.InvariantCulture,
                    "The profile store uses schema version {0}; this build understands up to {1}.",
                    document.SchemaVersion,
                    CurrentSchemaVersion));
            }

            List<Profile> profiles = new List<Profile>();
            // An explicit "Profiles": null in the file overwrites the constructor's empty list,
            // because null values are included when reading.
            if (document.Profiles == null)
            {
                return profiles;
            }

            foreach (var stored in document.Profiles)
            {
                // Each entry is handled on its own, so one bad entry removes only itself.
                Profile profile = TryMaterialize(stored);
                if (profile != null)
                {
                    profiles.Add(profile);
                }
            }
            return profiles;
        }

        /// <inheritdoc />
        public void Save(IList<Profile> profiles)
        {
            if (profiles == null)
            {
                throw new ArgumentNullException("profiles");
            }

            // Profiles are written in the order of the list passed in, and Load returns them in
            // that same order.
            ProfileStoreDocument document = new ProfileStoreDocument();
            document.SchemaVersion = CurrentSchemaVersion;
            foreach (var profile in profiles)
            {
                document.Profiles.Add(Dehydrate(profile));
            }

            // Every profile is dehydrated and the text fully serialised before the disk is
            // touched. A Protect or serialisation failure therefore leaves the existing file as it
            // was.
            string text = JsonConvert.SerializeObject(document, Formatting.Indented, CreateSettings());

            try
            {
                // GetDirectoryName gives an empty string for a bare file name, so no directory is
                // created and the relative path is used as it is.
                string directory = System.IO.Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Write the whole document to a sibling first, then replace: a crash mid-save can never
                // leave a half-written profile store behind.
                string staging = _path + ".tmp";
                // WriteAllText overwrites any staging file that is already there.
                System.IO.File.WriteAllText(staging, text, new UTF8Encoding(false));

                // File.Move on this framework throws when the target exists, so an existing store
                // is swapped for the staging file with File.Replace and is never absent from disk.
                if (System.IO.File.Exists(_path))
                {
                    // Passing null as the backup name means no backup copy of the old store is
                    // kept.
                    System.IO.File.Replace(staging, _path, null);
                }
                else
                {
                    // Taken only on the first save, when there is no store to replace yet.
                    System.IO.File.Move(staging, _path);
                }
            }
            catch (IOException exception)
            {
                // Failures while creating the directory, writing the staging file or swapping it
                // in are all wrapped here.
                throw new PlatformQueryException("The profile store could not be written.", exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new PlatformQueryException("The profile store could not be written.", exception);
            }
        }

        /// <summary>
        /// Copies the plain fields across, writing enums as their member names. The revealed
        /// credentials go into a small JSON document, which is encoded as UTF-8, protected and
        /// stored as Base64, so they never appear in the outer JSON as plain text.
        /// </summary>
        private StoredProfile Dehydrate(Profile profile)
        {
            StoredProfile stored = new StoredProfile();
            stored.Id = profile.Id;
            stored.DisplayName = profile.DisplayName;
            // Enums are written with ToString, so they are stored as names. TryParseEnum reads
            // them back case-insensitively.
            stored.Protocol = profile.Protocol.ToString();
            stored.Host = profile.Endpoint.Host;
            stored.Port = profile.Endpoint.Port;
            stored.Origin = profile.Origin.ToString();
            stored.SubscriptionId = profile.SubscriptionId;

            stored.TransportKind = profile.Transport.Kind.ToString();
            stored.TransportPath = profile.Transport.Path;
            stored.TransportHost = profile.Transport.Host;
            stored.TransportServiceName = profile.Transport.ServiceName;
            stored.TransportHeaderType = profile.Transport.HeaderType;

            stored.SecurityKind = profile.Security.Kind.ToString();
            stored.ServerName = profile.Security.ServerName;
            stored.ClientFingerprint = profile.Security.ClientFingerprint;
            stored.RealityPublicKey = profile.Security.RealityPublicKey;
            stored.RealityShortId = profile.Security.RealityShortId;
            stored.RealitySpiderX = profile.Security.RealitySpiderX;
            // A new list is built from the profile's entries rather than keeping a reference to
            // the profile's own collection.
            stored.AlpnProtocols = new List<string>(profile.Security.AlpnProtocols);

            stored.EncryptionMethod = profile.Credentials.EncryptionMethod;
            stored.AlterId = profile.Credentials.AlterId;
            stored.Flow = profile.Credentials.Flow;

            StoredCredentials credentials = new StoredCredentials();
            credentials.UserId = profile.Credentials.UserId.Reveal();
            credentials.Password = profile.Credentials.Password.Reveal();

            // The same settings apply here as to the outer document, so null credential values are
            // written as explicit nulls inside the protected blob.
            string credentialsJson = JsonConvert.SerializeObject(credentials, CreateSettings());
            byte[] plaintext = Encoding.UTF8.GetBytes(credentialsJson);
            try
            {
                byte[] encrypted = _protector.Protect(plaintext);
                stored.ProtectedCredentials = Convert.ToBase64String(encrypted);
            }
            finally
            {
                // Clears the encoded credential bytes even when Protect throws.
                Array.Clear(plaintext, 0, plaintext.Length);
            }

            return stored;
        }

        /// <summary>
        /// Checks run strictly first, then leniently. Id and Host must be present, the protocol
        /// must be a defined value and the port must be in range, or the entry is skipped. Origin,
        /// transport and security fall back to defaults. Credentials come last and can still reject
        /// the entry, and each rejection adds exactly one warning.
        /// </summary>
        private Profile TryMaterialize(StoredProfile stored)
        {
            // This message carries no id, because the id may be the very thing that is missing.
            if (stored == null || string.IsNullOrEmpty(stored.Id) || string.IsNullOrEmpty(stored.Host))
            {
                _loadWarnings.Add("A stored profile is missing its identifier or host and was skipped.");
                return null;
            }

            ProxyProtocol protocol;
            if (!TryParseEnum(stored.Protocol, out protocol))
            {
                _loadWarnings.Add("Profile " + stored.Id + " has an unrecognised protocol and was skipped.");
                return null;
            }

            // A missing Port deserialises as 0 and is rejected here. For example, 0 and 65536 are
            // skipped, while 1 and 65535 are accepted.
            if (stored.Port < 1 || stored.Port > 65535)
            {
                _loadWarnings.Add("Profile " + stored.Id + " has an invalid port and was skipped.");
                return null;
            }

            Profile profile = new Profile(stored.Id, protocol, new ServerEndpoint(stored.Host, stored.Port));
            profile.DisplayName = stored.DisplayName;
            profile.SubscriptionId = stored.SubscriptionId;
            ProfileOrigin origin;
            // An unknown or missing origin becomes Manual rather than rejecting the profile.
            profile.Origin = TryParseEnum(stored.Origin, out origin) ? origin : ProfileOrigin.Manual;

            TransportKind transportKind;
            if (!TryParseEnum(stored.TransportKind, out transportKind))
            {
                // An unknown or missing transport kind falls back to Tcp.
                transportKind = TransportKind.Tcp;
            }
            TransportSettings transport = new TransportSettings(transportKind);
            transport.Path = stored.TransportPath;
            transport.Host = stored.TransportHost;
            transport.ServiceName = stored.TransportServiceName;
            transport.HeaderType = stored.TransportHeaderType;
            profile.Transport = transport;

            SecurityKind securityKind;
            if (!TryParseEnum(stored.SecurityKind, out securityKind))
            {
                // An unknown or missing security kind falls back to None.
                securityKind = SecurityKind.None;
            }
            SecuritySettings security = new SecuritySettings(securityKind);
            security.ServerName = stored.ServerName;
            security.ClientFingerprint = stored.ClientFingerprint;
            security.RealityPublicKey = stored.RealityPublicKey;
            security.RealityShortId = stored.RealityShortId;
            security.RealitySpiderX = stored.RealitySpiderX;
            // A JSON null list leaves the security settings' own collection as the constructor
            // created it.
            if (stored.AlpnProtocols != null)
            {
                foreach (string alpn in stored.AlpnProtocols)
                {
                    security.AlpnProtocols.Add(alpn);
                }
            }
            profile.Security = security;

            profile.Credentials.EncryptionMethod = stored.EncryptionMethod;
            profile.Credentials.AlterId = stored.AlterId;
            profile.Credentials.Flow = stored.Flow;

            // The fields above are set before the credentials are checked, but a credential
            // failure throws the whole profile away.
            if (!TryRestoreCredentials(stored, profile))
            {
                return null;
            }

            return profile;
        }

        /// <summary>
        /// Reverses Dehydrate's chain step by step: Base64, then Unprotect, then UTF-8, then JSON,
        /// then Secret values. Each step has its own warning. Only FormatException,
        /// PlatformQueryException from Unprotect and JsonException are caught, so any other
        /// exception fails the whole Load.
        /// </summary>
        private bool TryRestoreCredentials(StoredProfile stored, Profile profile)
        {
            // A profile with no credential blob is skipped, not loaded with empty credentials.
            if (string.IsNullOrEmpty(stored.ProtectedCredentials))
            {
                _loadWarnings.Add("Profile " + stored.Id + " has no stored credentials and was skipped.");
                return false;
            }

            byte[] encrypted;
            try
            {
                encrypted = Convert.FromBase64String(stored.ProtectedCredentials);
            }
            catch (FormatException)
            {
                _loadWarnings.Add("Profile " + stored.Id + " has a malformed credential blob and was skipped.");
                return false;
            }

            byte[] plaintext;
            try
            {
                plaintext = _protector.Unprotect(encrypted);
            }
            catch (PlatformQueryException)
            {
                _loadWarnings.Add("Profile " + stored.Id + " could not be decrypted on this machine and was skipped.");
                return false;
            }

            try
            {
                StoredCredentials credentials = JsonConvert.DeserializeObject<StoredCredentials>(
                    Encoding.UTF8.GetString(plaintext),
                    CreateSettings());
                // A blob that decrypts to the JSON literal null deserialises to null instead of
                // throwing.
                if (credentials == null)
                {
                    _loadWarnings.Add("Profile " + stored.Id + " has an unreadable credential document.");
                    return false;
                }
                profile.Credentials.UserId = new Secret(credentials.UserId);
                profile.Credentials.Password = new Secret(credentials.Password);
                return true;
            }
            catch (JsonException)
            {
                _loadWarnings.Add("Profile " + stored.Id + " has an unreadable credential document.");
                return false;
            }
            finally
            {
                // Runs on every path out of the try, including success, so the decrypted bytes are
                // cleared once they have been parsed.
                Array.Clear(plaintext, 0, plaintext.Length);
            }
        }

        /// <summary>
        /// Parses case-insensitively and then requires a defined member. Enum.TryParse also accepts
        /// numeric strings, so "42" would parse even when no member has that value; IsDefined turns
        /// that case into a failure.
        /// </summary>
        private static bool TryParseEnum<T>(string value, out T result) where T : struct
        {
            // Sets the out value before the early returns, as the language requires.
            result = default(T);
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            if (!Enum.TryParse(value, true, out result))
            {
                return false;
            }
            return Enum.IsDefined(typeof(T), result);
        }

        /// <summary>
        /// Builds a fresh settings object for each call. Type names are never honoured, nesting
        /// deeper than 16 levels fails on read, nulls are written explicitly, and JSON properties
        /// with no matching member are ignored instead of failing the load.
        /// </summary>
        private static JsonSerializerSettings CreateSettings()
        {
            return new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                MaxDepth = 16,
                NullValueHandling = NullValueHandling.Include,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };
        }
    }

    /// <summary>
    /// The root of the file: a schema number and the list of profiles.
    /// </summary>
    internal sealed class ProfileStoreDocument
    {
        public ProfileStoreDocument()
        {
            // Starts with an empty list so Save can add entries straight away.
            Profiles = new List<StoredProfile>();
        }

        public int SchemaVersion { get; set; }
        public IList<StoredProfile> Profiles { get; set; }
    }

    /// <summary>
    /// A flat shape for one profile. Enum values are stored as strings, and only
    /// ProtectedCredentials holds sensitive data, in protected form.
    /// </summary>
    internal sealed class StoredProfile
    {
        public StoredProfile()
        {
            // Starts with an empty list so a missing ALPN array still reads as an empty one.
            AlpnProtocols = new List<string>();
        }

        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Protocol { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Origin { get; set; }
        public string SubscriptionId { get; set; }

        public string TransportKind { get; set; }
        public string TransportPath { get; set; }
        public string TransportHost { get; set; }
        public string TransportServiceName { get; set; }
        public string TransportHeaderType { get; set; }

        public string SecurityKind { get; set; }
        public string ServerName { get; set; }
        public string ClientFingerprint { get; set; }
        public string RealityPublicKey { get; set; }
        public string RealityShortId { get; set; }
        public string RealitySpiderX { get; set; }
        public IList<string> AlpnProtocols { get; set; }

        public string EncryptionMethod { get; set; }
        public int AlterId { get; set; }
        public string Flow { get; set; }

        // Base64 of the protected StoredCredentials JSON.
        public string ProtectedCredentials { get; set; }
    }

    /// <summary>
    /// Serialised only into the protected blob and never written to the outer document.
    /// </summary>
    internal sealed class StoredCredentials
    {
        public string UserId { get; set; }
        public string Password { get; set; }
    }
}
