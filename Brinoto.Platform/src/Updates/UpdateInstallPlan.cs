using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brinoto.Platform.Updates
{
    /// <summary>
    /// The hand-off file between the running client and the bundled installer runner.
    ///
    /// The client publishes this once the manifest has been verified and the download hashed;
    /// it records the request and leaves stopping the service, replacing binaries and restarting
    /// to a process that is not the service being replaced.
    ///
    /// Fields of a published document (schema 1):
    ///   schema, createdAt, version, packagePath,
    ///   installDirectory, dataRoot, serviceName, interfacePath, manifest.
    /// The loader reads only the fields it knows and ignores the rest.
    /// </summary>
    public sealed class UpdateInstallPlan
    {
        /// <summary>Plan format version.</summary>
        public const int Schema = 1;

        /// <summary>
        /// Creates an empty plan; fill it in and save it for a runner to pick up.
        /// </summary>
        public UpdateInstallPlan()
        {
            // Every field starts empty rather than null, so Save never writes a JSON null and a
            // plan saved half-filled still loads with empty strings.
            Version = string.Empty;
            PackagePath = string.Empty;
            InstallDirectory = string.Empty;
            DataRoot = string.Empty;
            ServiceName = string.Empty;
            InterfacePath = string.Empty;
            CreatedAt = string.Empty;
            ManifestDocument = string.Empty;
        }

        /// <summary>The verified version to install.</summary>
        public string Version { get; set; }

        /// <summary>
        /// A signed document carrying the manifest the client trusted.
        /// </summary>
        public string ManifestDocument { get; set; }

        /// <summary>The verified package on disk.</summary>
        public string PackagePath { get; set; }

        /// <summary>The directory holding the binaries being replaced.</summary>
        public string InstallDirectory { get; set; }

        /// <summary>The data root, used for the backup, the log, and the outcome record.</summary>
        public string DataRoot { get; set; }

        /// <summary>The service to stop before copying and start again afterwards.</summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// The interface path handed to the runner; a plan written without it reads as empty
        /// (<see cref="Load"/> reads only what it knows).
        /// </summary>
        public string InterfacePath { get; set; }

        /// <summary>When the plan was written, as a UTC timestamp.</summary>
        public string CreatedAt { get; set; }

        /// <summary>
        /// Writes the plan to <paramref name="path"/>, creating its directory first.
        /// </summary>
        public void Save(string path)
        {
            // The schema goes first and is always written; Load rejects any document whose schema
            // is not exactly this value.
            JObject document = new JObject(
                new JProperty("schema", Schema),
                new JProperty("createdAt", CreatedAt),
                new JProperty("version", Version),
                new JProperty("packagePath", PackagePath),
                new JProperty("installDirectory", InstallDirectory),
                new JProperty("dataRoot", DataRoot),
                new JProperty("serviceName", ServiceName),
                new JProperty("interfacePath", InterfacePath),
                new JProperty("manifest", ManifestDocument));

            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // UTF-8 without a byte order mark, matching the encoding Load reads with.
            File.WriteAllText(path, document.ToString(Formatting.Indented), new UTF8Encoding(false));
        }

        /// <summary>
        /// Reads a plan, returning null when none is readable.
        /// An unreadable plan is treated as no plan, which is the safe direction:
        /// the runner would rather do nothing than act on a request it cannot trust.
        /// </summary>
        public static UpdateInstallPlan Load(string path)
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
                    // A depth cap of 8 bounds nesting in a file written on disk; deeper input
                    // fails as a JsonException and so loads as no plan.
                    reader.MaxDepth = 8;
                    // Without this, a timestamp-looking createdAt would be parsed into a date
                    // token, and Text would then return empty because the token is no longer a
                    // string.
                    reader.DateParseHandling = DateParseHandling.None;
                    JObject document = JToken.ReadFrom(reader) as JObject;
                    // A missing or non-numeric schema casts to null and fails the comparison, so
                    // only a schema-1 object is accepted.
                    if (document == null || (int?)document["schema"] != Schema)
                    {
                        return null;
                    }

                    return new UpdateInstallPlan
                    {
                        CreatedAt = Text(document["createdAt"]),
                        Version = Text(document["version"]),
                        PackagePath = Text(document["packagePath"]),
                        InstallDirectory = Text(document["installDirectory"]),
                        DataRoot = Text(document["dataRoot"]),
                        ServiceName = Text(document["serviceName"]),
                        InterfacePath = Text(document["interfacePath"]),
                        ManifestDocument = Text(document["manifest"])
                    };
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
        /// Reads a string member, returning an empty string for a member that is absent or not a
        /// string. Converting a boolean or a number would print its literal, so a typed value
        /// such as <c>"createdAt": true</c> is not accepted as text.
        /// </summary>
        private static string Text(JToken token)
        {
            // Only a genuine JSON string passes; a number, boolean, null or object becomes empty
            // text.
            if (token == null || token.Type != JTokenType.String)
            {
                return string.Empty;
            }
            return (string)token ?? string.Empty;
        }
    }
}
