using System;
using System.IO;
using System.Reflection;
using System.Security;
using Microsoft.Win32;

namespace Brinoto.App.Services
{
    /// <summary>Whether the window opens when the user signs in to Windows.</summary>
    public interface IStartupRegistration
    {
        bool IsEnabled();

        /// <summary>Returns whether Windows accepted the change.</summary>
        bool Set(bool enabled);
    }

    /// <summary>
    /// The sign-in entry is the value <c>Brinoto</c> under the user's
    /// <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Run</c>, holding the quoted path of this
    /// executable. The uninstaller removes the same value from every loaded user hive.
    /// </summary>
    public sealed class StartupRegistration : IStartupRegistration
    {
        public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string ValueName = "Brinoto";

        public bool IsEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
            {
                string command = key == null ? null : key.GetValue(ValueName) as string;
                return !string.IsNullOrEmpty(command);
            }
        }

        public bool Set(bool enabled)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    if (enabled)
                    {
                        key.SetValue(ValueName, "\"" + ExecutablePath() + "\"", RegistryValueKind.String);
                    }
                    else
                    {
                        key.DeleteValue(ValueName, false);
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

        private static string ExecutablePath()
        {
            Assembly entry = Assembly.GetEntryAssembly() ?? typeof(StartupRegistration).Assembly;
            return entry.Location;
        }
    }
}
