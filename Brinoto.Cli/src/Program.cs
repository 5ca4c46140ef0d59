/*
 * Parses the command line, captures a network snapshot, optionally redacts it, and writes it as
 * JSON to standard output or to a file. Main wraps Run so that any exception becomes exit code 3.
 * Run sends "snapshot-network" to RunSnapshotNetwork, which reads its options before anything is
 * collected. It then calls Capture, Redact and Serialize in that order, writes the output, and
 * reports warnings last. Every message except the JSON itself and the version line goes to
 * standard error, so standard output can be piped as pure JSON.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Brinoto.Contracts;
using Brinoto.Core.Diagnostics;
using Brinoto.Diagnostics.Redaction;
using Brinoto.Platform;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Brinoto.Cli
{
    /// <summary>
    /// Entry point for the <c>Brinoto.Cli</c> tool. This tool produces a portable
    /// network diagnostic snapshot for offline analysis and repair planning.
    /// </summary>
    internal static class Program
    {
        // Process exit codes distinguish success, a usage mistake, and a command
        // that ran but failed.
        private const int ExitSuccess = 0;
        /// <summary>
        /// Returned for missing arguments, an unknown command, an unknown option, or an --output
        /// with no path.
        /// </summary>
        private const int ExitUsageError = 2;
        /// <summary>
        /// Only Main returns this. It covers any exception from collection, redaction,
        /// serialisation or file writing.
        /// </summary>
        private const int ExitCommandFailed = 3;

        private static int Main(string[] args)
        {
            try
            {
                return Run(args);
            }
            catch (Exception ex)
            {
                // Only the exception's type name and message are printed. The stack trace is
                // dropped, and JSON already written to standard output stays there.
                Console.Error.WriteLine("Unexpected failure: " + ex.GetType().Name + ": " + ex.Message);
                return ExitCommandFailed;
            }
        }

        private static int Run(string[] args)
        {
            // Running with no arguments prints usage and counts as a usage error, not as a request
            // for help.
            if (args == null || args.Length == 0)
            {
                WriteUsage();
                return ExitUsageError;
            }

            string command = args[0];

            // Matching is exact and case-sensitive, so "Snapshot-Network" or "-H" falls through to
            // the default case.
            switch (command)
            {
                case "snapshot-network":
                    return RunSnapshotNetwork(args);

                case "--help":
                case "-h":
                case "help":
                    // Help text goes to standard error even though this path exits with success.
                    WriteUsage();
                    return ExitSuccess;

                case "--version":
                    Console.Out.WriteLine(ResolveToolVersion());
                    return ExitSuccess;

                default:
                    Console.Error.WriteLine("Unknown command: " + command);
                    WriteUsage();
                    return ExitUsageError;
            }
        }

        private static int RunSnapshotNetwork(string[] args)
        {
            string outputPath = null;
            bool redact = false;
            bool checkTime = false;
            bool compact = false;

            // Options start at index 1 because index 0 is the command. Repeating a flag is
            // harmless, and a later --output replaces an earlier one.
            for (int i = 1; i < args.Length; i++)
            {
                string option = args[i];

                switch (option)
                {
                    case "--output":
                    case "-o":
                        // Without this check, "-o" as the last argument would index past the end
                        // of the array.
                        if (i + 1 >= args.Length)
                        {
                            Console.Error.WriteLine("--output requires a file path.");
                            return ExitUsageError;
                        }
                        // The pre-increment consumes the path so the loop does not read it as an
                        // option. Any token is accepted as the path, even one that starts with
                        // "--".
                        outputPath = args[++i];
                        break;

                    case "--redact":
                        redact = true;
                        break;

                    case "--check-time":
                        checkTime = true;
                        break;

                    case "--compact":
                        compact = true;
                        break;

                    default:
                        // An unknown option stops the program before collection starts, so nothing
                        // is captured and nothing is written.
                        Console.Error.WriteLine("Unknown option: " + option);
                        return ExitUsageError;
                }
            }

            var collector = NetworkSnapshotCollector.CreateDefault();
            // A null time reference is passed when --check-time is absent, so no SNTP query is
            // built.
            ITimeReference timeReference = checkTime
                ? new SntpTimeReference()
                : null;

            NetworkSnapshot snapshot = collector.Capture(ResolveToolVersion(), timeReference);

            // Redaction happens before serialisation, so serialisation itself stays a
            // pure function with no opinion about how the data will be used.
            if (redact)
            {
                SnapshotRedactor.Redact(snapshot);
            }

            string json = Serialize(snapshot, compact);

            if (outputPath == null)
            {
                Console.Out.WriteLine(json);
            }
            else
            {
                // Writes UTF-8 with no byte order mark and replaces any existing file. If this
                // throws, Main returns 3 and no warnings are reported.
                File.WriteAllText(outputPath, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                // The confirmation goes to standard error so that standard output stays empty when
                // a file is the target.
                Console.Error.WriteLine("Snapshot written to " + outputPath);
            }

            // Warnings are reported after the output is written and never change the exit code.
            ReportWarnings(snapshot);

            return ExitSuccess;
        }

        private static void ReportWarnings(NetworkSnapshot snapshot)
        {
            if (snapshot.Warnings.Count == 0)
            {
                return;
            }

            Console.Error.WriteLine();
            Console.Error.WriteLine("Collection warnings (" + snapshot.Warnings.Count + "):");

            foreach (string warning in snapshot.Warnings)
            {
                Console.Error.WriteLine("  - " + warning);
            }
        }

        private static string Serialize(NetworkSnapshot snapshot, bool compact)
        {
            // With these settings, property names are camelCase, enums are written by name through
            // StringEnumConverter, null members still appear, and DateTime values are written as
            // UTC.
            var settings = new JsonSerializerSettings
            {
                // A data document carries no type names.
                TypeNameHandling = TypeNameHandling.None,
                NullValueHandling = NullValueHandling.Include,
                Formatting = compact ? Formatting.None : Formatting.Indented,
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                DateTimeZoneHandling = DateTimeZoneHandling.Utc
            };

            settings.Converters.Add(new StringEnumConverter());

            return JsonConvert.SerializeObject(snapshot, settings);
        }

        private static string ResolveToolVersion()
        {
            // Uses the CLI assembly's own name and version, not those of the calling process.
            var name = typeof(Program).Assembly.GetName();

            return string.Format(
                CultureInfo.InvariantCulture,
                "{0} {1} (IPC contract {2})",
                name.Name,
                name.Version,
                ContractVersion.Display);
        }

        private static void WriteUsage()
        {
            Console.Error.WriteLine("Brinoto CLI - " + ResolveToolVersion());
            Console.Error.WriteLine();
            Console.Error.WriteLine("Usage:");
            Console.Error.WriteLine("  Brinoto.Cli snapshot-network [options]");
            Console.Error.WriteLine("  Brinoto.Cli --version");
            Console.Error.WriteLine("  Brinoto.Cli --help");
            Console.Error.WriteLine();
            Console.Error.WriteLine("snapshot-network options:");
            Console.Error.WriteLine("  -o, --output <path>  Write JSON to a file instead of standard output.");
            Console.Error.WriteLine("      --redact         Mask MAC addresses, public IP addresses, and proxy");
            Console.Error.WriteLine("                       strings. Use this before sharing a snapshot.");
            Console.Error.WriteLine("      --check-time     Query an SNTP server to measure clock skew. Makes a");
            Console.Error.WriteLine("                       network call; off by default.");
            Console.Error.WriteLine("      --compact        Emit compact JSON instead of indented.");
            Console.Error.WriteLine();
            Console.Error.WriteLine("snapshot-network reads system state only. It never modifies routes, DNS,");
            Console.Error.WriteLine("adapters, or proxy settings.");
        }
    }
}
