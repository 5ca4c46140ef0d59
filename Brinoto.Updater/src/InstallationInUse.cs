using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Brinoto.Updater
{
    /// <summary>
    /// Waits for running processes to let go of the installation.
    /// </summary>
    /// <remarks>
    /// The wait is bounded. Past the end of it the caller is handed the processes that are
    /// still there and decides what failure that is to record.
    /// </remarks>
    public static class InstallationInUse
    {
        /// <summary>
        /// How long to wait.
        /// </summary>
        public static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Each check enumerates every process on the machine, so the loop pauses half a second
        /// between checks rather than spinning.
        /// </summary>
        private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Wait up to <paramref name="patience"/> for no running process to hold anything under
        /// <paramref name="installDirectory"/>.
        /// </summary>
        /// <param name="installDirectory">The probed installation.</param>
        /// <param name="patience">How long to wait.</param>
        /// <param name="report">For progress reporting. May be null.</param>
        /// <param name="ignore">Executable names, without directories, that are never
        /// considered holding the installation.</param>
        /// <returns>
        /// The processes still running from <paramref name="installDirectory"/> when the wait
        /// ends — empty when the way is clear.
        /// </returns>
        public static IList<string> WaitUntilIdle(string installDirectory, TimeSpan patience,
                                                  Action<string> report,
                                                  params string[] ignore)
        {
            // The deadline is fixed before the first check, so slow enumeration counts toward the
            // patience. With 20 seconds and 500 ms pauses there are at most about 40 re-checks.
            DateTime deadline = DateTime.UtcNow + patience;

            IList<string> holders = Holders(installDirectory, ignore);
            if (holders.Count == 0)
            {
                return holders;
            }

            if (report != null)
            {
                // The message is reported only once, and only when the way is not already clear on
                // the first check.
                report("Waiting for " + string.Join(", ", Names(holders)) + " to close");
            }

            while (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(Interval);
                holders = Holders(installDirectory, ignore);
                if (holders.Count == 0)
                {
                    return holders;
                }
            }

            // The list that comes back when the time runs out is taken from the last check, not
            // from the first.
            return holders;
        }

        /// <summary>
        /// The running processes whose executable is under <paramref name="installDirectory"/>.
        /// </summary>
        /// <remarks>
        /// A process whose path cannot be read — because it is protected from this one, or has
        /// already exited — is assumed unrelated.
        /// </remarks>
        public static IList<string> Holders(string installDirectory, params string[] ignore)
        {
            List<string> holders = new List<string>();
            if (string.IsNullOrEmpty(installDirectory))
            {
                return holders;
            }

            string directory;
            try
            {
                // The separator is added so that "C:\App" does not match a process running from
                // "C:\AppData\x.exe".
                directory = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar)
                          + Path.DirectorySeparatorChar;
            }
            catch (ArgumentException)
            {
                return holders;
            }

            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    string path = PathOf(process);
                    if (path == null)
                    {
                        continue;
                    }

                    if (!path.StartsWith(directory, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Duplicates are dropped, so several instances of one executable are listed
                    // once.
                    if (Ignored(path, ignore) || holders.Contains(path))
                    {
                        continue;
                    }

                    holders.Add(path);
                }
                finally
                {
                    // Each Process object is disposed on every path, including the skipped ones,
                    // because GetProcesses hands back one handle per process.
                    process.Dispose();
                }
            }

            return holders;
        }

        private static bool Ignored(string path, string[] ignore)
        {
            if (ignore == null)
            {
                return false;
            }

            string name = Path.GetFileName(path);
            foreach (string candidate in ignore)
            {
                if (string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static string PathOf(Process process)
        {
            try
            {
                // Reading the main module of a process with a different bitness, or one that has
                // exited, can throw. Every one of those cases is treated as unrelated.
                return process.MainModule == null ? null : process.MainModule.FileName;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // The process is protected from this one, or has exited since it was listed.
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            catch (NotSupportedException)
            {
                return null;
            }
        }

        private static IList<string> Names(IEnumerable<string> paths)
        {
            List<string> names = new List<string>();
            foreach (string path in paths)
            {
                names.Add(Path.GetFileName(path));
            }
            return names;
        }
    }
}
