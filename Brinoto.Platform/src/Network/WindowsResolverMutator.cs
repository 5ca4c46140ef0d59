/*
 * Reads and replaces an adapter's DNS resolver list on Windows. Observe maps the key to an adapter
 * GUID and reads the static NameServer value from that adapter's Tcpip or Tcpip6 registry entry.
 * When the static list is empty it falls back to DhcpNameServer and marks the result as automatic.
 * Apply and Revert both go through ApplyList, which accepts only IPv4 keys and turns the desired
 * value into a string array, or null for automatic. SetSearchOrder then invokes WMI
 * SetDNSServerSearchOrder on the matching adapter configuration. After a static change the code
 * polls Observe until the new list reads back, then flushes the resolver cache; during Revert, an
 * adapter without IP enabled has its list written straight to the registry instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Threading;
using Brinoto.Core.Network;
using Microsoft.Win32;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Reads and replaces an adapter's IPv4 name-server (resolver) list.
    ///
    /// Observe reads the per-GUID entry of HKLM\CurrentControlSet\Services\Tcpip\
    /// Parameters\Interfaces\{guid}, or .\Tcpip6\ for an IPv6 key.  Apply uses
    /// WMI's Win32_NetworkAdapterConfiguration.SetDNSServerSearchOrder, which
    /// replaces the NameServer set in place.  Revert restores the observed list.
    /// </summary>
    internal static class WindowsResolverMutator
    {
        /// <summary>
        /// Published to callers through the Timeout property.
        /// </summary>
        static readonly TimeSpan WmiTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// With the 100 ms poll interval below, WaitUntilVisible re-observes at most about 30 times
        /// (3 s / 100 ms) before it returns without a match.
        /// </summary>
        static readonly TimeSpan ApplyVisibilityBudget = TimeSpan.FromSeconds(3);
        static readonly TimeSpan ApplyVisibilityPollInterval = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Observe appends \{guid} to one of these two roots, while StoreForNextConnection writes
        /// only under the IPv4 root.
        /// </summary>
        const string Ipv4InterfaceRoot =
            @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
        const string Ipv6InterfaceRoot =
            @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces";

        // Win32_NetworkAdapterConfiguration.SetDNSServerSearchOrder returns
        // 84: "IP not enabled on adapter".  For a disconnected or removable
        // adapter the servers are then stored for its next connection when
        // the caller allows it.
        internal const uint IpNotEnabledOnAdapter = 84;

        /// <summary>
        /// Reports the 20-second WmiTimeout to callers.
        /// </summary>
        internal static TimeSpan Timeout
        {
            get { return WmiTimeout; }
        }

        /// <summary>
        /// Returns Unreadable when the key names no interface or family, or when the registry read
        /// throws. Returns Absent when the interface maps to no GUID or has no registry entry, and
        /// otherwise a DNS value flagged as automatic or static.
        /// </summary>
        internal static NetworkStateValue Observe(NetworkStateKey key)
        {
            NetworkInterfaceId id;
            AddressFamily family;
            if (!NetworkStateVocabulary.TryReadInterface(key, out id) ||
                !NetworkStateVocabulary.TryReadFamily(key, out family))
            {
                return NetworkStateValue.Unreadable();
            }
            // A GUID is required because both the registry path and the WMI SettingID are keyed by
            // it; ResolveGuid returns null when the interface cannot be mapped.
            string guid = ResolveGuid(id);
            if (guid == null) return NetworkStateValue.Absent();

            string root = family == AddressFamily.Ipv6 ? Ipv6InterfaceRoot : Ipv4InterfaceRoot;
            try
            {
                // Opens the 64-bit registry view explicitly instead of the process's default view.
                using (RegistryKey hive = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey adapter = hive.OpenSubKey(root + @"\" + guid, false))
                {
                    if (adapter == null) return NetworkStateValue.Absent();
                    string statically = ReadList(adapter, "NameServer");
                    bool dhcp = statically.Length == 0;
                    string text = dhcp ? ReadList(adapter, "DhcpNameServer") : statically;
                    // ParseServers drops entries it cannot parse, so a list holding only junk
                    // yields an empty server list rather than an error.
                    return NetworkStateVocabulary.DnsValue(
                        family, ParseServers(text), dhcp);
                }
            }
            catch (System.Security.SecurityException)
            {
                // Permission and I/O failures while reading become Unreadable instead of
                // propagating; no other exception type is caught here.
                return NetworkStateValue.Unreadable();
            }
            catch (UnauthorizedAccessException)
            {
                return NetworkStateValue.Unreadable();
            }
            catch (System.IO.IOException)
            {
                return NetworkStateValue.Unreadable();
            }
        }

        /// <summary>
        /// Apply passes storeIfOffline = false, so an adapter without IP enabled makes
        /// SetSearchOrder throw rather than store the list; only Revert passes true.
        /// </summary>
        internal static void Apply(NetworkStateKey key, NetworkStateValue desired)
            => ApplyList(key, desired, false);

        /// <summary>
        /// Validation runs in this order, all before any system call: parse the key, reject IPv6,
        /// reject an absent value. A rejected request therefore leaves the adapter untouched.
        /// </summary>
        static void ApplyList(NetworkStateKey key, NetworkStateValue desired,
            bool storeIfOffline)
        {
            NetworkInterfaceId id;
            AddressFamily family;
            if (!NetworkStateVocabulary.TryReadInterface(key, out id) ||
                !NetworkStateVocabulary.TryReadFamily(key, out family))
            {
                throw new NetworkMutationException(
                    Brinoto.Core.Errors.ErrorCode.ResolverApplyRejected,
                    "The resolver key could not be interpreted.");
            }
            if (family != AddressFamily.Ipv4)
            {
                throw new NetworkMutationException(
                    Brinoto.Core.Errors.ErrorCode.ResolverApplyRejected,
                    "Brinoto changes IPv4 resolvers only. IPv6 name servers are left as the user has them.");
            }
            if (!desired.IsPresent)
            {
                throw new NetworkMutationException(
                    Brinoto.Core.Errors.ErrorCode.ResolverApplyRejected,
                    "A resolver list cannot be deleted, only replaced or returned to automatic.");
            }
            IList<NetworkAddress> servers = NetworkStateVocabulary.ReadResolvers(desired);
            // An automatic value clears the static list by sending null; this path skips the
            // read-back wait and only flushes the cache.
            if (NetworkStateVocabulary.IsDhcpResolvers(desired))
            {
                SetSearchOrder(id, null, storeIfOffline);
                FlushResolverCache();
                return;
            }
            if (servers.Count == 0)
            {
                throw new NetworkMutationException(
                    Brinoto.Core.Errors.ErrorCode.ResolverApplyRejected,
                    "A static resolver list with no servers would leave name lookup broken.");
            }
            // Each server must be IPv4 and is sent in its Canonical text form; a single IPv6 entry
            // rejects the whole list before WMI is called.
            string[] text = new string[servers.Count];
            for (int i = 0; i < servers.Count; i++)
            {
                if (servers[i].Family != AddressFamily.Ipv4)
                {
                    throw new NetworkMutationException(
                        Brinoto.Core.Errors.ErrorCode.ResolverApplyRejected,
                        "An IPv6 address cannot be set through the IPv4 resolver list.");
                }
                text[i] = servers[i].Canonical;
            }
            SetSearchOrder(id, text, storeIfOffline);
            // Callers re-observe right after applying, so wait a bounded time
            // until the new list can be read back before returning.
            WaitUntilVisible(key, desired);
            // The flush comes after the wait, so it runs once the new list reads back or the
            // three-second budget has run out.
            FlushResolverCache();
        }

        /// <summary>
        /// Clears the system DNS cache through a native call; only a missing DLL or entry point is
        /// swallowed, and other exceptions propagate.
        /// </summary>
        static void FlushResolverCache()
        {
            // The flush is only a refresh; a missing entry point must not
            // turn an accepted change into a failure.
            try { Interop.NativeMethods.DnsFlushResolverCache(); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        // Poll only the single target value for a bounded period; if it never
        // appears, return anyway and leave the verdict to the caller.
        static void WaitUntilVisible(NetworkStateKey key, NetworkStateValue desired)
        {
            // Each pass re-reads the registry through Observe and compares the whole value with
            // Matches. The loop ends on the first match or after three seconds, and raises no
            // error either way.
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed < ApplyVisibilityBudget)
            {
                if (Observe(key).Matches(desired)) return;
                System.Threading.Thread.Sleep(ApplyVisibilityPollInterval);
            }
        }

        /// <summary>
        /// Write back the observed list.  An offline adapter gets the list
        /// stored for its next connection.
        /// </summary>
        internal static void Revert(NetworkStateKey key, NetworkStateValue original)
        {
            // Only the interface is checked here. The family is checked inside ApplyList, so a
            // present IPv6 original throws there.
            NetworkInterfaceId id;
            if (!NetworkStateVocabulary.TryReadInterface(key, out id))
            {
                throw new NetworkMutationException(
                    Brinoto.Core.Errors.ErrorCode.ResolverApplyRejected,
                    "The resolver key could not be interpreted.");
            }
            // An absent original means there was no list to restore, so Revert does nothing
            // instead of attempting the delete that ApplyList rejects.
            if (!original.IsPresent) return;
            AddressFamily family;
            // An automatic IPv4 original sends null with storeIfOffline set. For an offline
            // adapter this stores an empty NameServer, which Observe reads back as automatic. This
            // path waits for the read-back but does not flush the cache.
            if (NetworkStateVocabulary.IsDhcpResolvers(original) &&
                NetworkStateVocabulary.TryReadFamily(key, out family) &&
                family == AddressFamily.Ipv4)
            {
                SetSearchOrder(id, null, true);
                WaitUntilVisible(key, original);
                return;
            }
            // Let an offline adapter be restored to its stored offline
            // configuration rather than failing rollback while disconnected.
            ApplyList(key, original, true);
        }

        /// <summary>
        /// Finds the adapter's WMI configuration by GUID and calls SetDNSServerSearchOrder on it,
        /// with servers null as the automatic case. It throws NetworkStateDrifted when the GUID is
        /// gone or no configuration matches. Any return value other than 0 or 1 throws
        /// ResolverApplyRejected, except 84 with storeIfOffline set, which sends the list to the
        /// registry instead.
        /// </summary>
        static void SetSearchOrder(NetworkInterfaceId id, string[] servers,
            bool storeIfOffline = false)
        {
            string guid = ResolveGuid(id);
            if (guid == null)
            {
                throw new NetworkMutationException(
                    Brinoto.Core.Errors.ErrorCode.NetworkStateDrifted,
                    "The adapter whose resolvers were to be changed is not present.");
            }
            try
            {
                ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");
                // SettingID is compared as a quoted WQL string, so backslashes and single quotes
                // in the GUID are escaped first; for example a'b becomes a\'b.
                string wql = "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE "
                    + "SettingID = '" + guid.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    scope, new ObjectQuery(wql)))
                using (ManagementObjectCollection found = searcher.Get())
                {
                    // Each returned object is disposed through the nested using, and the returns
                    // inside the body mean at most one configuration is changed.
                    foreach (ManagementObject adapter in found)
                    using (adapter)
                    {
                        ManagementBaseObject input =
                            adapter.GetMethodParameters("SetDNSServerSearchOrder");
                        input["DNSServerSearchOrder"] = servers;
                        using (ManagementBaseObject result = adapter.InvokeMethod(
                            "SetDNSServerSearchOrder", input, null))
                        {
                            // ReturnValue arrives boxed; Convert.ToUInt32 accepts whichever
                            // integer type the provider boxed it as.
                            uint code = Convert.ToUInt32(
                                result["ReturnValue"], CultureInfo.InvariantCulture);
                            if (code == IpNotEnabledOnAdapter && storeIfOffline)
                            {
                                StoreForNextConnection(guid, servers);
                                return;
                            }
                            // Return values 0 and 1 are both treated as success. Any other code,
                            // including 84 when storeIfOffline is false, becomes
                            // ResolverApplyRejected with the code in the message.
                            if (code != 0 && code != 1)
                            {
                                throw new NetworkMutationException(
                                    Brinoto.Core.Errors.ErrorCode.ResolverApplyRejected,
                                    string.Format(CultureInfo.InvariantCulture,
                                        "SetDNSServerSearchOrder returned {0}.", code));
                            }
                            return;
                        }
                    }
                }
            }
            catch (ManagementException exception)
            {
                // WMI and access failures are rethrown as ResolverApplyRejected. The
                // NetworkMutationException thrown inside the loop is not one of these types and
                // passes through unchanged.
                throw new NetworkMutationException(
                    Brinoto.Core.Errors.ErrorCode.ResolverApplyRejected,
                    "The resolver list could not be changed: " + exception.Message);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new NetworkMutationException(
                    Brinoto.Core.Errors.ErrorCode.ResolverApplyRejected,
                    "Changing resolvers needs privileges this process does not have: " + exception.Message);
            }
            // Reached only when the query returned no configuration, since every path through the
            // loop body returns or throws.
            throw new NetworkMutationException(
                Brinoto.Core.Errors.ErrorCode.NetworkStateDrifted,
                "No adapter configuration matched the interface whose resolvers were to change.");
        }

        /// <summary>
        /// A disconnected or removable adapter has no IP stack for
        /// SetDNSServerSearchOrder to manage.  Its resolvers are written to
        /// the adapter's stored configuration instead, where the stack picks
        /// them up on its next connection.
        /// </summary>
        static void StoreForNextConnection(string guid, string[] servers)
        {
            try
            {
                using (RegistryKey hive = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey adapter = hive.OpenSubKey(
                    Ipv4InterfaceRoot + @"\" + guid, true))
                {
                    // The key is opened writable. A missing key is reported as drift and is not
                    // created.
                    if (adapter == null)
                    {
                        throw new NetworkMutationException(
                            Brinoto.Core.Errors.ErrorCode.NetworkStateDrifted,
                            "The offline adapter's configuration is not in the registry.");
                    }
                    string text = servers == null || servers.Length == 0
                        ? string.Empty
                        : string.Join(",", servers);
                    // Written as a plain string value; ReadList reads both this form and a
                    // multi-string value.
                    adapter.SetValue("NameServer", text, RegistryValueKind.String);
                }
            }
            catch (System.Security.SecurityException exception)
            {
                // Registry permission and I/O failures become ResolverApplyRejected; the drift
                // exception above is not a caught type and passes through.
                throw new NetworkMutationException(
                    Brinoto.Core.Errors.ErrorCode.ResolverApplyRejected,
                    "The offline adapter's resolvers could not be stored: " + exception.Message);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new NetworkMutationException(
                    Brinoto.Core.Errors.ErrorCode.ResolverApplyRejected,
                    "The offline adapter's resolvers could not be stored: " + exception.Message);
            }
            catch (System.IO.IOException exception)
            {
                throw new NetworkMutationException(
                    Brinoto.Core.Errors.ErrorCode.ResolverApplyRejected,
                    "The offline adapter's resolvers could not be stored: " + exception.Message);
            }
        }

        /// <summary>
        /// Uses the GUID carried by the id when there is one. Otherwise it maps the id to an
        /// interface index and back to a canonical id, returning null if either step fails or that
        /// id has no GUID.
        /// </summary>
        static string ResolveGuid(NetworkInterfaceId id)
        {
            if (id.HasGuid) return id.Guid;
            uint index;
            if (!WindowsInterfaceResolver.TryGetIndex(id, out index)) return null;
            NetworkInterfaceId canonical;
            if (!WindowsInterfaceResolver.TryGetId(index, out canonical) ||
                !canonical.HasGuid)
            {
                return null;
            }
            return canonical.Guid;
        }

        static string ReadList(RegistryKey adapter, string name)
        {
            // The empty-string default makes a missing value read as an empty list.
            object value = adapter.GetValue(name, string.Empty);
            // A multi-string value is joined with commas so ParseServers sees one format; any
            // non-string value, such as a DWORD, reads as empty.
            string[] strings = value as string[];
            if (strings != null) return string.Join(",", strings);
            return value as string ?? string.Empty;
        }

        /// <summary>
        /// Parses a comma or space separated server list into addresses,
        /// skipping anything that is not an address and keeping at most eight.
        /// </summary>
        static IList<NetworkAddress> ParseServers(string text)
        {
            List<NetworkAddress> list = new List<NetworkAddress>();
            if (string.IsNullOrEmpty(text)) return list;
            string[] parts = text.Split(
                new char[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                if (list.Count >= 8) break;
                NetworkAddress address;
                if (NetworkAddress.TryParse(parts[i], out address))
                {
                    list.Add(address);
                }
            }
            return list;
        }
    }
}
