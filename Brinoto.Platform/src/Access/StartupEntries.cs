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

        /// <summary>
        /// Removes the Brinoto Run value from every loaded user hive, and returns how many were
        /// removed. A hive that cannot be changed is passed over.
        /// </summary>
        public static int RemoveForLoadedUsers()
        {
            int removed = 0;
            foreach (string hive in LoadedUserHives.Names())
            {
                using (RegistryKey run = LoadedUserHives.Open(hive, RunKey, true))
                {
                    if (run == null || run.GetValue(ValueName) == null)
                    {
                        continue;
                    }

                    run.DeleteValue(ValueName, false);
                    removed++;
                }
            }

            return removed;
        }
    }
}
