using System.Reflection;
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
            return UserRegistry.SetOrDelete(RunKeyPath, ValueName, enabled ? "\"" + ExecutablePath() + "\"" : null, RegistryValueKind.String);
        }

        private static string ExecutablePath()
        {
            Assembly entry = Assembly.GetEntryAssembly() ?? typeof(StartupRegistration).Assembly;
            return entry.Location;
        }
    }
}
