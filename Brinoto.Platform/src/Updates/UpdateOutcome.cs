using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brinoto.Platform.Updates
{
    /// <summary>
    /// The record of how the last update ended.
    ///
    /// Without it an update failure is invisible: the runner rolls back, the service comes up on
    /// the previous release, and the interface reports nothing.  The file is written by whichever
    /// process finishes the update and read by the interface, so the user sees the outcome rather
    /// than a version number that did not move.
    /// </summary>
    public sealed class UpdateOutcome
    {
        /// <summary>Record format version.</summary>
        public const int Schema = 1;

        /// <summary>
        /// Creates an outcome record.
        /// </summary>
        public UpdateOutcome(UpdateOutcomeKind kind, string version, int errorCode, string finishedAt)
        {
            Kind = kind;
            // Nulls are normalised to empty so a saved record never holds a JSON null.
            Version = version ?? string.Empty;
            ErrorCode = errorCode;
            FinishedAt = finishedAt ?? string.Empty;
        }

        /// <summary>How the update ended.</summary>
        public UpdateOutcomeKind Kind { get; private set; }

        /// <summary>The version involved — the one installed, or the one that failed to.</summary>
        public string Version { get; private set; }

        /// <summary>The stable error code to show, or zero when there is none to show.</summary>
        public int ErrorCode { get; private set; }

        /// <summary>When the update finished, as a UTC timestamp.</summary>
        public string FinishedAt { get; private set; }

        /// <summary>
        /// Writes the record, on a best-effort basis.
        ///
        /// The update has already finished by the time this runs, so losing the record — a locked
        /// file, a full disk — must not turn a recorded outcome into an exception. Returns whether
        /// the record was written.
        /// </summary>
        public bool TrySave(string path)
        {
            try
            {
                JObject document = new JObject(
                    new JProperty("schema", Schema),
                    new JProperty("kind", Kind.ToString()),
                    new JProperty("version", Version),
                    new JProperty("errorCode", ErrorCode),
                    new JProperty("finishedAt", FinishedAt));

                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // Written as UTF-8 without a byte order mark, the same encoding Load reads with.
                File.WriteAllText(path, document.ToString(Formatting.Indented), new UTF8Encoding(false));
                return true;
            }
            catch (IOException)
            {
                // Deliberately ignored; see the method's remarks.
            }
            catch (UnauthorizedAccessException)
            {
                // Likewise.
            }

            return false;
        }

        /// <summary>
        /// Reads a record, returning null when none is readable.
        ///
        /// An unreadable record is treated as no record: reporting nothing is safer than
        /// reporting a result it cannot stand behind.
        /// </summary>
        public static UpdateOutcome Load(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                string text = File.ReadAllText(path, new UTF8Encoding(false));
                using (JsonTextReader reader = new JsonTextReader(new StringReader(text)))
                {
                    reader.MaxDepth = 8;
                    reader.DateParseHandling = DateParseHandling.None;
                    JObject document = JToken.ReadFrom(reader) as JObject;
                    // Any schema other than 1, including a missing one, reads as no record.
                    if (document == null || (int?)document["schema"] != Schema)
                    {
                        return null;
                    }

                    UpdateOutcomeKind kind;
                    // An unknown or missing kind rejects the whole record instead of guessing one.
                    if (!TryParseKind((string)document["kind"] ?? string.Empty, out kind))
                    {
                        return null;
                    }

                    return new UpdateOutcome(
                        kind,
                        (string)document["version"] ?? string.Empty,
                        (int?)document["errorCode"] ?? 0,
                        (string)document["finishedAt"] ?? string.Empty);
                }
            }
            catch (JsonException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Removes the record, on a best-effort basis.
        /// </summary>
        public static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
                // Deliberately ignored; see TrySave.
            }
            catch (UnauthorizedAccessException)
            {
                // Likewise.
            }
        }

        /// <summary>
        /// Formats a UTC time as an ISO 8601 timestamp ending in Z.
        /// </summary>
        public static string Now(DateTime utc)
        {
            // An example result is 2024-01-02T03:04:05Z. The caller must pass UTC, because the Z
            // is appended literally and the value is not converted.
            return utc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Matching is exact and case-sensitive. On failure the out value is only a placeholder,
        /// and Load discards it.
        /// </summary>
        private static bool TryParseKind(string text, out UpdateOutcomeKind kind)
        {
            switch (text)
            {
                case "Installed":
                    kind = UpdateOutcomeKind.Installed;
                    return true;
                case "RolledBack":
                    kind = UpdateOutcomeKind.RolledBack;
                    return true;
                case "Broken":
                    kind = UpdateOutcomeKind.Broken;
                    return true;
                default:
                    kind = UpdateOutcomeKind.RolledBack;
                    return false;
            }
        }
    }
}
