/*
 * Copies the updater and the libraries it needs from the install directory into the directory that
 * holds the update plan, writes the plan there, and starts the updater from that copy with
 * --apply. Launch reports failures as a BrinotoError and returns null once the process has
 * started; it does not wait for the updater to finish.
 */
namespace Brinoto.Service.Updates
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using Brinoto.Core.Errors;
    using Brinoto.Platform.Updates;

    /// <summary>
    /// Starts the updater out of the install directory.
    /// </summary>
    public sealed class UpdaterLauncher : IUpdateLauncher
    {
        /// <summary>The updater executable name.</summary>
        public const string UpdaterFileName = "Brinoto.Updater.exe";

        /// <summary>The interface executable name.</summary>
        public const string InterfaceFileName = "Brinoto.exe";

        /// <summary>The files that have to travel with the updater.</summary>
        public static readonly string[] RunnerFiles = new[]
        {
            UpdaterFileName,
            "Brinoto.Contracts.dll",
            "Brinoto.Core.dll",
            "Brinoto.Platform.dll",
            "Brinoto.Diagnostics.dll",
            "Newtonsoft.Json.dll",
        };

        /// <summary>
        /// Application configuration that may travel with the updater when present.
        /// </summary>
        public static readonly string[] OptionalRunnerFiles = new[] { UpdaterFileName + ".config" };

        /// <summary>
        /// Source of every copied runner file, fixed at construction.
        /// </summary>
        private readonly string _installDirectory;

        /// <summary>Creates a new <see cref="UpdaterLauncher"/>.</summary>
        public UpdaterLauncher()
            : this(DirectoryOfRunningService())
        {
        }

        /// <summary>Creates a new <see cref="UpdaterLauncher"/>.</summary>
        public UpdaterLauncher(string installDirectory)
        {
            // Only null or empty is refused here. Whether the files exist is checked while
            // copying.
            if (string.IsNullOrEmpty(installDirectory))
            {
                throw new ArgumentException("An installation directory is required.", "installDirectory");
            }

            _installDirectory = installDirectory;
        }

        /// <summary>The install directory.</summary>
        public string InstallDirectory
        {
            get { return _installDirectory; }
        }

        /// <summary>The interface executable that gets reopened after an update.</summary>
        public string InterfacePath
        {
            get { return Path.Combine(_installDirectory, InterfaceFileName); }
        }

        /// <summary>Starts the updater on a plan.</summary>
        public BrinotoError Launch(UpdateInstallPlan plan, string planPath)
        {
            if (plan == null)
            {
                throw new ArgumentNullException("plan");
            }

            if (string.IsNullOrEmpty(planPath))
            {
                throw new ArgumentException("A plan path is required.", "planPath");
            }

            // GetDirectoryName gives an empty string for a bare file name and null for a root
            // path. Both end up empty and are refused.
            var runner = Path.GetDirectoryName(planPath) ?? string.Empty;
            if (runner.Length == 0)
            {
                return new BrinotoError(ErrorCode.RuntimeFileMissing, "The updater has nowhere to run from.");
            }

            try
            {
                // PrepareRunner deletes and recreates the runner directory, so the plan has to be
                // saved after it or the plan file would be deleted with the directory.
                PrepareRunner(runner);
                plan.Save(planPath);
            }
            catch (FileNotFoundException ex)
            {
                // FileNotFoundException derives from IOException, so it has to be caught first.
                // Only a missing required file maps to RuntimeFileMissing; other I/O and access
                // failures map to UpdateApplyFailed.
                return new BrinotoError(ErrorCode.RuntimeFileMissing, "The updater could not be prepared: " + ex.Message);
            }
            catch (IOException ex)
            {
                return new BrinotoError(ErrorCode.UpdateApplyFailed, "The updater could not be prepared: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return new BrinotoError(ErrorCode.UpdateApplyFailed, "The updater could not be prepared: " + ex.Message);
            }

            var executable = Path.Combine(runner, UpdaterFileName);
            // Checked again after copying, in the directory the process starts from.
            if (!File.Exists(executable))
            {
                return new BrinotoError(ErrorCode.RuntimeFileMissing, "The updater is not part of this installation.");
            }

            // No shell and no window. The working directory is the runner directory, so relative
            // paths resolve against the copies.
            var start = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = "--apply",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = runner,
            };

            try
            {
                var process = Process.Start(start);
                if (process == null)
                {
                    return new BrinotoError(ErrorCode.RuntimeFileMissing, "The updater did not start.");
                }

                // Disposing releases the process handle without stopping the updater. Null tells
                // the caller the launch succeeded.
                process.Dispose();
                return null;
            }
            catch (Win32Exception ex)
            {
                return new BrinotoError(ErrorCode.RuntimeFileMissing, "The updater could not be started: " + ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return new BrinotoError(ErrorCode.RuntimeFileMissing, "The updater could not be started: " + ex.Message);
            }
        }

        private void PrepareRunner(string runner)
        {
            if (Directory.Exists(runner))
            {
                // A recursive delete clears whatever an earlier run left, including any plan file
                // already there.
                Directory.Delete(runner, true);
            }

            Directory.CreateDirectory(runner);

            foreach (var name in RunnerFiles)
            {
                var source = Path.Combine(_installDirectory, name);
                if (!File.Exists(source))
                {
                    // A missing required file stops the copy part way. The exception reaches
                    // Launch, which turns it into RuntimeFileMissing.
                    throw new FileNotFoundException("The updater cannot run without " + name + ".", source);
                }

                File.Copy(source, Path.Combine(runner, name), true);
            }

            foreach (var name in OptionalRunnerFiles)
            {
                var source = Path.Combine(_installDirectory, name);
                // Optional files are copied only when present, so their absence is not an error.
                if (File.Exists(source))
                {
                    File.Copy(source, Path.Combine(runner, name), true);
                }
            }
        }

        private static string DirectoryOfRunningService()
        {
            // Falls back to "." when the assembly location yields no directory.
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? ".";
        }
    }
}
