using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Brinoto.Platform.Access
{
    /// <summary>
    /// A user's request to have the servers, subscriptions and settings deleted when Brinoto
    /// is uninstalled: the DWORD value RemoveDataOnUninstall, 1 when asked, under
    /// HKCU\Software\Brinoto, as the client's settings write it.
    /// </summary>
    public static class UninstallPreference
    {
        private const string PreferenceKey = @"Software\Brinoto";
        private const string ValueName = "RemoveDataOnUninstall";

        /// <summary>True when any loaded user hive holds the request.</summary>
        public static bool AnyUserAsked()
        {
            foreach (string hive in LoadedUserHives.Names())
            {
                using (RegistryKey key = LoadedUserHives.Open(hive, PreferenceKey, false))
                {
                    if (key == null)
                    {
                        continue;
                    }

                    object value = key.GetValue(ValueName);
                    if (value is int && (int)value != 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Deletes the Brinoto preference key from every loaded user hive and returns how many
        /// were deleted. A hive that cannot be changed is passed over.
        /// </summary>
        public static int RemoveForLoadedUsers()
        {
            int removed = 0;
            foreach (string hive in LoadedUserHives.Names())
            {
                using (RegistryKey present = LoadedUserHives.Open(hive, PreferenceKey, false))
                {
                    if (present == null)
                    {
                        continue;
                    }
                }

                try
                {
                    Registry.Users.DeleteSubKeyTree(hive + "\\" + PreferenceKey, false);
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

            return removed;
        }
    }
}
