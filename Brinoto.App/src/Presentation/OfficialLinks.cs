using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Brinoto.App.Presentation
{
    /// <summary>
    /// The only addresses the window opens in a browser. A button names one by key in its Tag; a
    /// key that is not listed opens nothing, so no text from outside can choose what is opened.
    /// </summary>
    public static class OfficialLinks
    {
        private static readonly Dictionary<string, string> Addresses =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Website", "https://downloads.example/" },
                { "Help", "https://downloads.example/help" },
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
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
        }
    }
}
