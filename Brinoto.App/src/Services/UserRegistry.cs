using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Brinoto.App.Services
{
    /// <summary>The per-user registry values the settings page switches on and off.</summary>
    internal static class UserRegistry
    {
        /// <summary>
        /// Writes the value under the user's key, or deletes it when <paramref name="value"/> is
        /// null. Returns whether Windows accepted the change.
        /// </summary>
        internal static bool SetOrDelete(string keyPath, string valueName, object value, RegistryValueKind kind)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    if (value != null)
                    {
                        key.SetValue(valueName, value, kind);
                    }
                    else
                    {
                        key.DeleteValue(valueName, false);
                    }
                    return true;
                }
            }
            catch (SecurityException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
