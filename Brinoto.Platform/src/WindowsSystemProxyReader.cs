/*
 * Collects a snapshot of the Windows proxy settings for diagnostics: the account doing the
 * reading, the current user's WinINet registry values, and the WinHTTP default configuration. Each
 * reader fills its own fields of the shared snapshot and deals with its own failures, so an
 * unreadable source leaves the other's findings intact.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using Brinoto.Core.Diagnostics;
using Brinoto.Platform.Interop;
using Microsoft.Win32;

namespace Brinoto.Platform
{
    // Where Windows says proxies come from: WinHTTP for services, WinINet for browsing. Both are read because
    // they answer differently often enough that one reading is not a diagnosis.
    public sealed class WindowsSystemProxyReader : ISystemProxyReader
    {
        private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        private const uint WinHttpAccessTypeNoProxy = 1;
        private const uint WinHttpAccessTypeNamedProxy = 3;
        private const uint WinHttpAccessTypeAutomaticProxy = 4;

        public SystemProxySnapshot ReadProxyConfiguration()
        {
            // The identity is recorded because the WinINet values are read from the current user's
            // hive, so another account can see different settings.
            var snapshot = new SystemProxySnapshot { ReadAsIdentity = DescribeCurrentIdentity() };

            ReadWinInet(snapshot);
            ReadWinHttp(snapshot);

            return snapshot;
        }

        /// <summary>
        /// A SecurityException while querying the identity yields "unknown" instead of failing the
        /// whole snapshot.
        /// </summary>
        private static string DescribeCurrentIdentity()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent()) return identity.Name;
            }
            catch (SecurityException) { return "unknown"; }
        }

        private static void ReadWinInet(SystemProxySnapshot snapshot)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(InternetSettingsKey))
                {
                    // A missing key leaves every WinINet field at its default rather than failing.
                    if (key == null) return;

                    var enabled = key.GetValue("ProxyEnable");
                    // Only a value that arrives as an int sets the flag, and any non-zero number
                    // counts as enabled. A missing value or one of another type leaves the flag
                    // unset.
                    if (enabled is int number) snapshot.WinInetProxyEnabled = number != 0;

                    // Values that are absent or are not strings come back as null through the as
                    // casts.
                    snapshot.WinInetProxyServer = key.GetValue("ProxyServer") as string;
                    snapshot.WinInetProxyBypass = key.GetValue("ProxyOverride") as string;
                    snapshot.WinInetAutoConfigUrl = key.GetValue("AutoConfigURL") as string;
                }
            }
            // A frozen hive or a locked value is an unreadable reading, not a crash mid-diagnosis.
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.IO.IOException) { }
        }

        private static void ReadWinHttp(SystemProxySnapshot snapshot)
        {
            var info = default(WinHttpProxyInfo);
            if (!NativeMethods.WinHttpGetDefaultProxyConfiguration(ref info))
            {
                // The error code is taken straight after the failed call and recorded in the
                // access type field. The two WinHTTP proxy fields stay unset.
                snapshot.WinHttpAccessType = "unreadable (Win32 error " + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture) + ")";
                return;
            }

            try
            {
                // The finally block frees the native strings even if reading them throws.
                snapshot.WinHttpAccessType = DescribeAccessType(info.AccessType);
                snapshot.WinHttpProxy = ReadUnmanagedString(info.Proxy);
                snapshot.WinHttpProxyBypass = ReadUnmanagedString(info.ProxyBypass);
            }
            finally
            {
                // The API allocates these strings and leaves the caller to free them.
                if (info.Proxy != IntPtr.Zero) NativeMethods.GlobalFree(info.Proxy);
                if (info.ProxyBypass != IntPtr.Zero) NativeMethods.GlobalFree(info.ProxyBypass);
            }
        }

        private static string ReadUnmanagedString(IntPtr pointer)
        {
            // A zero pointer means the field was not set, so it becomes null instead of being
            // read.
            return pointer == IntPtr.Zero ? null : Marshal.PtrToStringUni(pointer);
        }

        private static string DescribeAccessType(uint accessType)
        {
            switch (accessType)
            {
                case WinHttpAccessTypeNoProxy: return "NoProxy";
                case WinHttpAccessTypeNamedProxy: return "NamedProxy";
                case WinHttpAccessTypeAutomaticProxy: return "AutomaticProxy";
                // An access type outside the three known constants is shown with its number, so 7
                // becomes "Unknown(7)".
                default: return "Unknown(" + accessType.ToString(CultureInfo.InvariantCulture) + ")";
            }
        }
    }
}
