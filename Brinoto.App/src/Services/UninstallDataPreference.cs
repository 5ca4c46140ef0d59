using Microsoft.Win32;

namespace Brinoto.App.Services
{
    /// <summary>Whether uninstalling should also delete the servers, subscriptions and settings.</summary>
    public interface IUninstallDataPreference
    {
        bool IsEnabled();

        /// <summary>Returns whether the choice was stored.</summary>
        bool Set(bool enabled);
    }

    /// <summary>
    /// Stored per user as the DWORD <c>RemoveDataOnUninstall</c> = 1 under <c>HKCU\Software\Brinoto</c>;
    /// turning it off deletes the value. The uninstaller reads the same value in every loaded user
    /// hive and removes the key afterwards.
    /// </summary>
    public sealed class UninstallDataPreference : IUninstallDataPreference
    {
        public const string KeyPath = @"Software\Brinoto";
        public const string ValueName = "RemoveDataOnUninstall";

        public bool IsEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                object value = key == null ? null : key.GetValue(ValueName);
                return value is int && (int)value != 0;
            }
        }

        public bool Set(bool enabled)
        {
            return UserRegistry.SetOrDelete(KeyPath, ValueName, enabled ? (object)1 : null, RegistryValueKind.DWord);
        }
    }
}
