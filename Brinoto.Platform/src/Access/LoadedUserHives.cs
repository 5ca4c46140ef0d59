using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Brinoto.Platform.Access
{
    /// <summary>
    /// The user hives loaded under HKEY_USERS: one per signed-in user, plus the service
    /// accounts' and the default profile. The per-user class hives are left out.
    /// </summary>
    internal static class LoadedUserHives
    {
        internal static IList<string> Names()
        {
            List<string> names = new List<string>();
            foreach (string name in Registry.Users.GetSubKeyNames())
            {
                if (!name.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase))
                {
                    names.Add(name);
                }
            }

            return names;
        }

        /// <summary>Opens a key under one user's hive, or returns null when it is absent or may not be opened.</summary>
        internal static RegistryKey Open(string hive, string path, bool writable)
        {
            try
            {
                return Registry.Users.OpenSubKey(hive + "\\" + path, writable);
            }
            catch (SecurityException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
