using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace Brinoto.App.Presentation
{
    /// <summary>
    /// The only addresses the window opens in a browser. A button names one by key in its Tag; a
    /// key that is not listed opens nothing, so no text from outside can choose what is opened.
    /// </summary>
    public static class OfficialLinks
    {
        public const string Website = "Website";
        public const string Help = "Help";
        public const string Privacy = "Privacy";
        public const string Releases = "Releases";
        public const string Xray = "Xray";
        public const string SingBox = "SingBox";
        public const string Wintun = "Wintun";

        private static readonly Dictionary<string, string> Addresses =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { Website, "https://downloads.example/" },
                { Help, "https://downloads.example/help" },
                { Privacy, "https://downloads.example/privacy" },
                { Releases, "https://downloads.example/releases" },
                { Xray, "https://github.com/XTLS/Xray-core" },
                { SingBox, "https://github.com/SagerNet/sing-box" },
                { Wintun, "https://www.wintun.net/" },
            };

        /// <summary>The address for a key, or null for a key that is not listed.</summary>
        public static string AddressOf(string key)
        {
            string address;
            return key != null && Addresses.TryGetValue(key, out address) ? address : null;
        }

        public static void Open(string key)
        {
            string address = AddressOf(key);
            if (address == null)
            {
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
            }
            catch (Win32Exception)
            {
                // No browser is registered; there is nothing else to open it with.
            }
        }
    }
}
