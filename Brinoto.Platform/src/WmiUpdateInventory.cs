using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;

namespace Brinoto.Platform
{
    // What Windows believes is installed, as WMI reports it.
    public sealed class WmiUpdateInventory : IUpdateInventory
    {
        public System.Collections.Generic.ISet<string> ReadInstalledHotfixes()
        {
            try
            {
                // Hotfix IDs are compared case-insensitively, so the same ID in different casing
                // counts once.
                var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                using (var searcher = new ManagementObjectSearcher("SELECT HotFixID FROM Win32_QuickFixEngineering"))
                using (var updates = searcher.Get())
                {
                    foreach (ManagementBaseObject update in updates)
                    {
                        // Each WMI object holds COM resources, so it is disposed as soon as its ID
                        // is read.
                        using (update)
                        {
                            var id = update["HotFixID"] as string;
                            if (!string.IsNullOrEmpty(id)) installed.Add(id.Trim());
                        }
                    }
                }

                // An empty set means WMI answered and listed nothing; null means it could not be
                // asked.
                return installed;
            }
            // WMI is optional. If it is out or access is denied, the diagnostic says it could not look rather
            // than report a false finding about updates Windows has installed.
            catch (ManagementException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (COMException) { return null; }
        }
    }
}
