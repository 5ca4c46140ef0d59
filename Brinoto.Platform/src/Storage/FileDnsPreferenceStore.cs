using System;
using System.Globalization;
using System.IO;
using System.Text;
using Brinoto.Core.Network;
using Newtonsoft.Json;

namespace Brinoto.Platform.Storage
{
    /// <summary>
    /// The JSON shape of a stored DNS preference.
    /// </summary>
    internal sealed class DnsPreferenceDocument
    {
        /// <summary>
        /// A missing SchemaVersion deserializes as 0, which passes the newer-schema check and is
        /// read like a v1 document.
        /// </summary>
        public int SchemaVersion { get; set; }
        public bool ManualEnabled { get; set; }
        public string Mode { get; set; }
        public string CustomPrimary { get; set; }
        public string CustomSecondary { get; set; }

        // Added in schema 2. Absent from any document a v1 platform wrote, which is
        // why this is a string the reader resolves to a default.
        public string Transport { get; set; }
    }

    /// <summary>
    /// Keeps the name-server preference in a JSON file, read and written as UTF-8
    /// without a byte order mark.
    /// </summary>
    /// <remarks>
    /// Schema 2 adds the transport choice. A document written by a v1 platform carries no
    /// transport at all, so an absent or empty field loads as
    /// <see cref="DnsTransportPolicy.Default"/> and the next save writes schema 2.
    ///
    /// A document that names a mode or transport this build does not know loads as
    /// <see cref="DnsPreference.Default"/>.
    /// </remarks>
    public sealed class FileDnsPreferenceStore : IDnsPreferenceStore
    {
        /// <summary>The DNS preference document schema version this class writes and understands up to.</summary>
        public const int CurrentSchemaVersion = 2;

        private readonly string _path;

        /// <summary>
        /// Creates a store over a concrete file path. Construction touches no disk.
        /// Loading creates neither the file nor its directory.
        /// </summary>
        public FileDnsPreferenceStore(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("A path is required.", "path");
            }
            _path = path;
        }

        /// <summary>
        /// Reads the stored preference, or the platform default when no file has been saved.
        /// A mode or transport that maps to no known member, or values that do not form a valid
        /// preference, yield the default rather than a storage failure.
        /// </summary>
        /// <exception cref="PlatformQueryException">
        /// The store file cannot be read or deserialized.
        /// </exception>
        public DnsPreference Load()
        {
            if (!File.Exists(_path))
            {
                return DnsPreference.Default;
            }

            string json;

            try
            {
                json = File.ReadAllText(_path, new UTF8Encoding(false));
            }
            catch (IOException e)
            {
                throw new PlatformQueryException("The name server preference could not be read.", e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new PlatformQueryException("The name server preference could not be read.", e);
            }

            DnsPreferenceDocument document;

            try
            {
                // TypeNameHandling.None keeps type names embedded in the file from choosing which
                // type is created.
                document = JsonConvert.DeserializeObject<DnsPreferenceDocument>(json, CreateSettings());
            }
            catch (JsonException e)
            {
                throw new PlatformQueryException("The name server preference is not valid JSON.", e);
            }

            // Empty or whitespace-only text deserializes to null, and that case is reported as a
            // failure rather than as the default.
            if (document == null)
            {
                throw new PlatformQueryException("The name server preference is empty or malformed.");
            }
            // A newer schema fails instead of loading as the default, so an older build does not
            // overwrite a newer file through a later save.
            if (document.SchemaVersion > CurrentSchemaVersion)
            {
                throw new PlatformQueryException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "The name server preference uses schema version {0}; this build understands up to {1}.",
                        document.SchemaVersion,
                        CurrentSchemaVersion));
            }

            DnsMode mode;

            // An unknown mode name is a compatibility case, not a failure: the whole
            // preference falls back to the default.
            if (!TryReadMode(document.Mode, out mode))
            {
                return DnsPreference.Default;
            }

            DnsTransportMode transport;

            // A document a v1 platform wrote has no transport and reads with the default
            // transport; a transport name this build does not know falls back to the
            // default preference.
            if (!TryReadTransport(document.Transport, out transport))
            {
                return DnsPreference.Default;
            }

            DnsPreference preference;
            // Values that do not form a valid preference, such as an unparsable custom address,
            // give the default instead of throwing.
            return DnsPreference.TryCreate(
                document.ManualEnabled,
                mode,
                document.CustomPrimary,
                document.CustomSecondary,
                transport,
                out preference) == DnsPreferenceRejection.None && preference != null
                    ? preference
                    : DnsPreference.Default;
        }

        /// <summary>
        /// Writes the preference through a temporary file, creating the containing directory as needed.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="preference"/> is null.</exception>
        /// <exception cref="PlatformQueryException">The store is not writable.</exception>
        public void Save(DnsPreference preference)
        {
            if (preference == null)
            {
                throw new ArgumentNullException("preference");
            }

            string json = JsonConvert.SerializeObject(
                new DnsPreferenceDocument
                {
                    SchemaVersion = CurrentSchemaVersion,
                    ManualEnabled = preference.ManualEnabled,
                    Mode = preference.Mode.ToString(),
                    Transport = preference.Transport.ToString(),
                    CustomPrimary = preference.CustomPrimary == null ? null : preference.CustomPrimary.Canonical,
                    CustomSecondary = preference.CustomSecondary == null ? null : preference.CustomSecondary.Canonical
                },
                Formatting.Indented,
                CreateSettings());

            try
            {
                string directory = Path.GetDirectoryName(_path);

                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The fixed ".tmp" name means concurrent saves to the same path can collide on
                // this file.
                string temporaryPath = _path + ".tmp";

                File.WriteAllText(
                    temporaryPath,
                    json,
                    new UTF8Encoding(false));

                // File.Move in .NET Framework throws if the destination exists, so an existing
                // file is swapped with File.Replace and is never absent from disk.
                if (File.Exists(_path))
                {
                    File.Replace(temporaryPath, _path, null);
                }
                else
                {
                    File.Move(temporaryPath, _path);
                }
            }
            catch (IOException e)
            {
                throw new PlatformQueryException(
                    "The name server preference could not be written.",
                    e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new PlatformQueryException(
                    "The name server preference could not be written.",
                    e);
            }
        }

        /// <summary>
        /// Resolves a stored mode name without consulting <see cref="Enum.IsDefined"/> or
        /// <see cref="Enum.TryParse"/>.
        ///
        /// <see cref="Enum.TryParse"/> falls through to its numeric underlying-type parse when
        /// the text is not a name, so numeric text would resolve to a member. Only an exact
        /// member name is accepted here; anything else is treated as unknown.
        /// </summary>
        private static bool TryReadMode(string name, out DnsMode mode)
        {
            mode = DnsMode.Automatic;

            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            foreach (string candidate in Enum.GetNames(typeof(DnsMode)))
            {
                if (string.Equals(candidate, name, StringComparison.Ordinal))
                {
                    // The name has already matched exactly, so this Parse cannot fail or take the
                    // numeric path.
                    mode = (DnsMode)Enum.Parse(typeof(DnsMode), candidate);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves a stored transport name by exact, ordinal match against the member names
        /// of <see cref="DnsTransportMode"/>.
        ///
        /// An absent or empty name resolves to <see cref="DnsTransportPolicy.Default"/>; a name
        /// that is not a member is reported as unreadable.
        /// </summary>
        private static bool TryReadTransport(string name, out DnsTransportMode transport)
        {
            transport = DnsTransportPolicy.Default;

            if (string.IsNullOrEmpty(name))
            {
                // An absent transport means a v1 document, so it resolves successfully to the
                // default instead of failing.
                return true;
            }

            foreach (string candidate in Enum.GetNames(typeof(DnsTransportMode)))
            {
                if (string.Equals(candidate, name, StringComparison.Ordinal))
                {
                    transport = (DnsTransportMode)Enum.Parse(typeof(DnsTransportMode), candidate);
                    return true;
                }
            }

            return false;
        }

        private static JsonSerializerSettings CreateSettings()
        {
            return new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore,
                Culture = CultureInfo.InvariantCulture
            };
        }
    }

    /// <summary>
    /// Keeps the name-server preference only in memory.
    /// </summary>
    /// <remarks>
    /// It starts from <see cref="DnsPreference.Default"/> and holds whatever it was last
    /// given; <see cref="Save(Brinoto.Core.Network.DnsPreference)"/> always succeeds
    /// for a non-null preference.
    /// </remarks>
    public sealed class InMemoryDnsPreferenceStore : IDnsPreferenceStore
    {
        /// <summary>
        /// Nothing here synchronises access to the field, so concurrent callers see whichever
        /// reference was assigned last.
        /// </summary>
        private DnsPreference _preference = DnsPreference.Default;

        /// <summary>Returns the most recently saved preference.</summary>
        public DnsPreference Load()
        {
            return _preference;
        }

        /// <summary>
        /// Replaces the held preference.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="preference"/> is null.</exception>
        public void Save(DnsPreference preference)
        {
            if (preference == null)
            {
                throw new ArgumentNullException("preference");
            }

            _preference = preference;
        }
    }
}
