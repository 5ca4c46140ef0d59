using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Brinoto.Platform.Access
{
    /// <summary>
    /// The per-user sign-in entries that start the client: a value named "Brinoto" under
    /// HKCU\Software\Microsoft\Windows\CurrentVersion\Run holding the quoted path of
    /// Brinoto.exe, as the client's "start with Windows" setting writes it.
    /// </summary>
    public static class StartupEntries
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "Brinoto";
        private const string ExecutableName = "Brinoto.exe";

        /// <summary>
        /// Removes, from every loaded user hive, the Run values that start Brinoto, and returns
        /// how many were removed. A hive that cannot be changed is passed over.
        /// </summary>
        public static int RemoveForLoadedUsers()
        {
            int removed = 0;
            foreach (string hive in LoadedUserHives.Names())
            {
                using (RegistryKey run = LoadedUserHives.Open(hive, RunKey, true))
                {
                    if (run == null)
                    {
                        continue;
                    }

                    foreach (string name in run.GetValueNames())
                    {
                        if (!string.Equals(name, ValueName, StringComparison.OrdinalIgnoreCase)
                            && !StartsBrinoto(run.GetValue(name) as string))
                        {
                            continue;
                        }

                        try
                        {
                            run.DeleteValue(name, false);
                            removed++;
                        }
                        catch (SecurityException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }

            return removed;
        }

        /// <summary>Whether a Run command line's program is Brinoto.exe.</summary>
        private static bool StartsBrinoto(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return false;
            }

            string text = command.Trim();
            string program;
            if (text.StartsWith("\"", StringComparison.Ordinal))
            {
                int close = text.IndexOf('"', 1);
                program = close > 0 ? text.Substring(1, close - 1) : text.Substring(1);
            }
            else
            {
                // An unquoted command runs up to the end of its .exe name.
                int end = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                program = end >= 0 ? text.Substring(0, end + 4) : text;
            }

            int separator = program.LastIndexOfAny(new char[] { '\\', '/' });
            string fileName = separator >= 0 ? program.Substring(separator + 1) : program;
            return string.Equals(fileName, ExecutableName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
