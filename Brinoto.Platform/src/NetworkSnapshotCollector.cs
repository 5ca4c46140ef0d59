/*
 * Builds a NetworkSnapshot of the machine's operating system, .NET Framework release, adapters,
 * IPv4 and IPv6 routes, system proxy, prerequisite results and clock. Capture fills the header and
 * architecture fields directly, then reads each remaining part through Attempt, in a fixed order.
 * The order matters: the .NET release must be in the snapshot before ReadPrerequisites reads it
 * back, and the Windows version found by one step is handed to the prerequisite step through a
 * captured local. Proxy and update data come from the two injected readers. Everything else comes
 * from the registry, environment variables, the framework's network classes, the native route
 * table and the service manager.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using Brinoto.Core.Compatibility;
using Brinoto.Core.Diagnostics;
using Brinoto.Core.Environment;
using Brinoto.Core.Environment.Prerequisites;
using Brinoto.Core.Network;
using Brinoto.Platform.Interop;
using Brinoto.Platform.Network;
using Microsoft.Win32;

namespace Brinoto.Platform
{
    // The read-only diagnostic capture: what the machine's network, proxy, prerequisites and clock look like right
    // now. Nothing here changes anything. Each part is read on its own, so a part that cannot be read becomes a
    // warning in the snapshot and the rest is still captured.
    public sealed class NetworkSnapshotCollector
    {
        /// <summary>The snapshot format this collector writes.</summary>
        private const int SchemaVersion = 1;

        /// <summary>How long a time reference is waited for when the caller does not say.</summary>
        private static readonly TimeSpan DefaultTimeReferenceTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Read from HKLM in the 64-bit registry view; its "Release" value is expected to be a
        /// DWORD.
        /// </summary>
        private const string DotNetSetupKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        /// <summary>
        /// Passed to ServiceController; a name the service manager does not know is reported as
        /// "NotInstalled".
        /// </summary>
        private const string WindowsTimeServiceName = "W32Time";

        /// <summary>IF_TYPE_PROP_VIRTUAL, which the framework's enum does not name.</summary>
        private const int PropVirtualInterfaceType = 53;

        /// <summary>
        /// Its answer is stored as SystemProxy exactly as returned.
        /// </summary>
        private readonly ISystemProxyReader _proxy;
        /// <summary>
        /// Asked only when the Windows version is 6.1; see ReadPrerequisites.
        /// </summary>
        private readonly IUpdateInventory _updates;

        public NetworkSnapshotCollector(ISystemProxyReader proxy, IUpdateInventory updates)
        {
            // Checked here because, inside Capture, a null reader would only surface as an
            // exception turned into a snapshot warning.
            if (proxy == null) throw new ArgumentNullException("proxy");
            if (updates == null) throw new ArgumentNullException("updates");

            _proxy = proxy;
            _updates = updates;
        }

        /// <summary>A collector over the machine's own readers.</summary>
        public static NetworkSnapshotCollector CreateDefault()
        {
            // Pairs the Windows proxy reader with the WMI update inventory; other readers can be
            // given through the constructor instead.
            return new NetworkSnapshotCollector(new WindowsSystemProxyReader(), new WmiUpdateInventory());
        }

        /// <summary>
        /// Captures a snapshot. A null <paramref name="timeReference"/> means no clock reference is
        /// asked, so the capture makes no network call of its own.
        /// </summary>
        /// <param name="toolVersion">The version of the program taking the snapshot.</param>
        /// <param name="timeReference">The clock to compare with, or null.</param>
        /// <param name="timeReferenceTimeout">How long to wait for the reference; null for
        /// <see cref="DefaultTimeReferenceTimeout"/>.</param>
        public NetworkSnapshot Capture(string toolVersion, ITimeReference timeReference = null, TimeSpan? timeReferenceTimeout = null)
        {
            // CapturedAtUtc is taken before any part is read, so it marks the start of the
            // capture; Time.SystemUtc, read last, is later.
            var snapshot = new NetworkSnapshot
            {
                SchemaVersion = SchemaVersion,
                CapturedAtUtc = DateTime.UtcNow,
                ToolVersion = toolVersion,
            };

            // Set outside Attempt: a missing architecture variable gives Unknown rather than an
            // exception. IsWow64Process is true only for a 32-bit process on a 64-bit system.
            snapshot.OperatingSystem = new OperatingSystemSnapshot
            {
                ManagedReportedVersion = System.Environment.OSVersion.Version.ToString(),
                OsArchitecture = ReadOsArchitecture(),
                ProcessArchitecture = ReadProcessArchitecture(),
                IsWow64Process = System.Environment.Is64BitOperatingSystem && !System.Environment.Is64BitProcess,
            };
            // Stays null if the Windows version step throws; the prerequisite step then adds a
            // warning instead of evaluating.
            WindowsVersion version = null;
            // Must run before the prerequisite step, which takes the release from
            // snapshot.OperatingSystem rather than reading the registry again.
            Attempt(snapshot, ".NET Framework release", delegate { ReadDotNetRelease(snapshot); });
            // The delegate assigns the captured local, which is how the version reaches the
            // prerequisite step below.
            Attempt(snapshot, "Windows version", delegate { version = ReadWindowsVersion(snapshot.OperatingSystem); });
            Attempt(snapshot, "network adapters", delegate { ReadAdapters(snapshot); });
            // The two families are separate attempts, so a failing IPv4 read still leaves the IPv6
            // routes to be captured.
            Attempt(snapshot, "IPv4 routes", delegate { ReadRoutes(snapshot, NativeMethods.AfInet); });
            Attempt(snapshot, "IPv6 routes", delegate { ReadRoutes(snapshot, NativeMethods.AfInet6); });
            Attempt(snapshot, "system proxy", delegate { snapshot.SystemProxy = _proxy.ReadProxyConfiguration(); });
            Attempt(snapshot, "prerequisites", delegate { ReadPrerequisites(snapshot, version); });
            Attempt(snapshot, "time", delegate
            {
                // The only step that may make a network call, and only when a reference was given;
                // without a timeout it waits up to five seconds.
                snapshot.Time = ReadTime(snapshot, timeReference, timeReferenceTimeout ?? DefaultTimeReferenceTimeout);
            });

            return snapshot;
        }

        /// <summary>
        /// Anything the part wrote before throwing stays in the snapshot. For example, the "IPv4
        /// routes" part failing with a Win32Exception adds "The IPv4 routes could not be read:
        /// Win32Exception: " followed by the exception message.
        /// </summary>
        private static void Attempt(NetworkSnapshot snapshot, string part, Action read)
        {
            try
            {
                read();
            }
            catch (Exception ex)
            {
                // The capture is a diagnosis: whatever stops one part is itself a finding, and the
                // parts after it are still worth having.
                snapshot.Warnings.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "The {0} could not be read: {1}: {2}",
                    part,
                    ex.GetType().Name,
                    ex.Message));
            }
        }

        /// <summary>
        /// Copies the detected version and edition into the snapshot and returns the version for
        /// the prerequisite step. If it throws part-way, the fields already set remain.
        /// </summary>
        private static WindowsVersion ReadWindowsVersion(OperatingSystemSnapshot os)
        {
            var information = new WindowsOsInformation();
            WindowsVersion version = information.Version;
            os.Description = WindowsReleaseNames.Describe(version);
            os.Version = version.ToString();
            os.Major = version.Major;
            os.Minor = version.Minor;
            os.Build = version.Build;
            os.UpdateBuildRevision = version.UpdateBuildRevision;
            os.ServicePackMajor = version.ServicePackMajor;
            os.IsServer = version.IsServer;
            os.Tier = version.Tier;
            os.EditionId = information.EditionId;
            os.DisplayVersion = information.DisplayVersion;
            os.VersionSource = @"RtlGetVersion; UBR, EditionID and DisplayVersion from HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            return version;
        }

        private static void ReadDotNetRelease(NetworkSnapshot snapshot)
        {
            object release;
            // The 64-bit view makes a 32-bit process read the real key rather than a redirected
            // WOW6432Node copy.
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = machine.OpenSubKey(DotNetSetupKey))
            {
                release = key == null ? null : key.GetValue("Release");
            }

            // A missing key, a missing value or a value that is not a DWORD all end here. The
            // release stays null, and this is a warning rather than an exception.
            if (!(release is int))
            {
                snapshot.Warnings.Add("The .NET Framework release value could not be read from the registry.");
                return;
            }
            snapshot.OperatingSystem.DotNetFrameworkRelease = (int)release;
            // The raw release number is kept alongside its description, so both reach the
            // snapshot.
            snapshot.OperatingSystem.DotNetFrameworkVersion = DotNetFrameworkRelease.Describe((int)release);
        }

        private static SystemArchitecture ReadOsArchitecture()
        {
            // A 32-bit process on a 64-bit system sees its own architecture in
            // PROCESSOR_ARCHITECTURE and the system's in PROCESSOR_ARCHITEW6432.
            string native = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
            // Example: a 32-bit process on x64 has PROCESSOR_ARCHITECTURE=x86 and
            // PROCESSOR_ARCHITEW6432=AMD64, which gives an OS of X64 and a process of X86. A
            // native process has no W6432 value, so the first variable describes both.
            return ParseArchitecture(string.IsNullOrEmpty(native)
                ? System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")
                : native);
        }

        private static SystemArchitecture ReadProcessArchitecture()
        {
            return ParseArchitecture(System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
        }

        private static SystemArchitecture ParseArchitecture(string text)
        {
            // Case is ignored by upper-casing. A null variable becomes empty, and it maps to
            // Unknown, as does any value not listed.
            switch ((text ?? string.Empty).ToUpperInvariant())
            {
                case "X86": return SystemArchitecture.X86;
                case "AMD64": return SystemArchitecture.X64;
                case "ARM64": return SystemArchitecture.Arm64;
                default: return SystemArchitecture.Unknown;
            }
        }

        private static void ReadAdapters(NetworkSnapshot snapshot)
        {
            // Each adapter the framework reports gets one entry, whether it is up or down.
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                var entry = new AdapterSnapshot
                {
                    Id = adapter.Id,
                    Name = adapter.Name,
                    Description = adapter.Description,
                    InterfaceType = DescribeType(adapter.NetworkInterfaceType),
                    OperationalStatus = adapter.OperationalStatus.ToString(),
                    IsVirtualOrTunnel = IsVirtualOrTunnel(adapter),
                };

                // Kept inside each adapter, so one adapter whose addresses or IP properties cannot
                // be read still gets its basic entry plus a warning. Fields filled before the
                // failure are kept.
                try
                {
                    string physical = adapter.GetPhysicalAddress().ToString();
                    // Adapters without a hardware address give an empty string and get null.
                    // Example: "001A2B3C4D5E" becomes "00-1A-2B-3C-4D-5E".
                    entry.PhysicalAddress = physical.Length == 0 ? null : FormatPhysicalAddress(physical);
                    // A negative speed is treated as unknown and stored as null.
                    entry.SpeedBitsPerSecond = adapter.Speed >= 0 ? (long?)adapter.Speed : null;

                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                    {
                        entry.UnicastAddresses.Add(unicast.Address.ToString());
                    }
                    foreach (GatewayIPAddressInformation gateway in properties.GatewayAddresses)
                    {
                        entry.GatewayAddresses.Add(gateway.Address.ToString());
                    }
                    foreach (IPAddress dns in properties.DnsAddresses)
                    {
                        entry.DnsAddresses.Add(dns.ToString());
                    }

                    // An adapter without IPv4 leaves its IPv4 index, MTU and DHCP fields null.
                    if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        IPv4InterfaceProperties v4 = properties.GetIPv4Properties();
                        if (v4 != null)
                        {
                            entry.Ipv4InterfaceIndex = v4.Index;
                            entry.Mtu = v4.Mtu;
                            entry.DhcpEnabled = v4.IsDhcpEnabled;
                        }
                    }
                    if (adapter.Supports(NetworkInterfaceComponent.IPv6))
                    {
                        IPv6InterfaceProperties v6 = properties.GetIPv6Properties();
                        if (v6 != null)
                        {
                            entry.Ipv6InterfaceIndex = v6.Index;
                        }
                    }
                }
                catch (Exception ex)
                {
                    snapshot.Warnings.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "The properties of adapter '{0}' could not all be read: {1}: {2}",
                        adapter.Name,
                        ex.GetType().Name,
                        ex.Message));
                }

                // The metric is looked up only when an IPv4 index was read. If either lookup
                // returns false, Ipv4Metric stays null and no warning is added.
                if (entry.Ipv4InterfaceIndex.HasValue)
                {
                    NetworkInterfaceId id;
                    int metric;
                    if (WindowsInterfaceResolver.TryGetIdFromGuid(adapter.Id, out id)
                        && WindowsInterfaceResolver.TryGetInterfaceMetric(id, Brinoto.Core.Network.AddressFamily.Ipv4, out metric))
                    {
                        entry.Ipv4Metric = metric;
                    }
                }

                // Added even when the inner read failed, so the adapter list stays complete.
                snapshot.Adapters.Add(entry);
            }
        }

        /// <summary>
        /// Folds the framework's many interface types into five labels. All Ethernet speeds become
        /// "Ethernet"; PPP and every type not listed become "Other".
        /// </summary>
        private static string DescribeType(NetworkInterfaceType type)
        {
            switch (type)
            {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.Ethernet3Megabit:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.GigabitEthernet:
                    return "Ethernet";
                case NetworkInterfaceType.Wireless80211:
                    return "Wi-Fi";
                case NetworkInterfaceType.Tunnel:
                    return "Tunnel";
                case NetworkInterfaceType.Loopback:
                    return "Loopback";
                default:
                    return "Other";
            }
        }

        /// <summary>
        /// The interface type is checked first, then the description. Example: a description
        /// containing "Hyper-V Virtual Ethernet Adapter" matches "virtual" and returns true.
        /// </summary>
        private static bool IsVirtualOrTunnel(NetworkInterface adapter)
        {
            NetworkInterfaceType type = adapter.NetworkInterfaceType;
            if (type == NetworkInterfaceType.Tunnel
                || type == NetworkInterfaceType.Ppp
                || (int)type == PropVirtualInterfaceType)
            {
                return true;
            }

            string description = adapter.Description ?? string.Empty;
            // Each marker may appear anywhere in the description, in any case.
            foreach (string marker in new[] { "virtual", "tunnel", "tap-", "wintun", "wireguard", "vpn" })
            {
                if (description.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static string FormatPhysicalAddress(string hex)
        {
            // PhysicalAddress.ToString gives bare hex digits; written in the dashed pairs Windows
            // itself shows.
            var pairs = new List<string>();
            // Two hex digits per pair; with an odd length, the last single digit is dropped.
            for (int i = 0; i + 1 < hex.Length; i += 2)
            {
                pairs.Add(hex.Substring(i, 2));
            }
            return string.Join("-", pairs.ToArray());
        }

        private static void ReadRoutes(NetworkSnapshot snapshot, ushort family)
        {
            // The native forwarding table for one address family; family also decides the "IPv4"
            // or "IPv6" label below.
            foreach (MibIpForwardRow2 row in WindowsRouteTable.Read(family))
            {
                NetworkAddress destination = WindowsRouteMutator.ReadAddress(row.DestinationPrefix);
                NetworkAddress nextHop = WindowsRouteMutator.ReadAddress(row.NextHop);
                // Rows whose destination cannot be decoded are skipped without a warning. A next
                // hop that cannot be decoded still keeps its row, with a null NextHop.
                if (destination == null)
                {
                    continue;
                }

                snapshot.Routes.Add(new RouteSnapshot
                {
                    DestinationPrefix = destination.Canonical,
                    PrefixLength = row.DestinationPrefixLength,
                    // An unspecified next hop means the destination is on the link itself.
                    NextHop = nextHop == null || nextHop.IsUnspecified ? null : nextHop.Canonical,
                    InterfaceIndex = (int)row.InterfaceIndex,
                    Metric = (int)row.Metric,
                    AddressFamily = family == NativeMethods.AfInet6 ? "IPv6" : "IPv4",
                    IsDefaultRoute = row.DestinationPrefixLength == 0,
                    IsLoopback = row.Loopback != 0 || IsLoopbackAddress(destination),
                });
            }
        }

        /// <summary>
        /// Parses the canonical text back into an IPAddress; text that does not parse counts as not
        /// loopback.
        /// </summary>
        private static bool IsLoopbackAddress(NetworkAddress address)
        {
            IPAddress parsed;
            return IPAddress.TryParse(address.Canonical, out parsed) && IPAddress.IsLoopback(parsed);
        }

        private void ReadPrerequisites(NetworkSnapshot snapshot, WindowsVersion version)
        {
            // Null only when the Windows version step threw before returning.
            if (version == null)
            {
                snapshot.Warnings.Add("The prerequisites were not evaluated, because the Windows version is unknown.");
                return;
            }

            // Null when the .NET release could not be read; the evaluator receives it as null.
            int? release = snapshot.OperatingSystem.DotNetFrameworkRelease;

            // The update list only matters on Windows 7, and asking WMI for it is slow, so it is
            // only asked for there.
            ISet<string> hotfixes = null;
            if (version.Major == 6 && version.Minor == 1)
            {
                hotfixes = _updates.ReadInstalledHotfixes();
                // A null list counts as unreadable. On other versions the evaluator also receives
                // null, so only this warning distinguishes the two cases.
                if (hotfixes == null)
                {
                    snapshot.Warnings.Add("The list of installed updates could not be read.");
                }
            }

            // Each evaluator result is copied into its snapshot form, one entry per result.
            foreach (PrerequisiteResult result in PrerequisiteEvaluator.Evaluate(version, release, hotfixes))
            {
                snapshot.Prerequisites.Add(new PrerequisiteSnapshot
                {
                    Id = result.Id,
                    State = result.State,
                    Evidence = result.Evidence,
                    IsBlocking = result.IsBlocking,
                });
            }
        }

        /// <summary>
        /// The local clock, time zone and service status are always filled. The reference fields
        /// are filled only when a reference answers.
        /// </summary>
        private static TimeSnapshot ReadTime(NetworkSnapshot snapshot, ITimeReference reference, TimeSpan timeout)
        {
            // One reading serves both SystemUtc and the UTC offset, so the offset belongs to that
            // exact instant even across a daylight-saving change.
            DateTime now = DateTime.UtcNow;
            var time = new TimeSnapshot
            {
                SystemUtc = now,
                TimeZoneId = TimeZoneInfo.Local.Id,
                UtcOffsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(now).TotalMinutes,
                WindowsTimeServiceStatus = ReadWindowsTimeServiceStatus(snapshot),
            };

            // Without a reference the skew fields stay unset, and no network call is made.
            if (reference == null)
            {
                return time;
            }

            DateTime referenceUtc;
            // A reference that does not answer adds a warning and still returns the local
            // readings.
            if (!reference.TryQuery(timeout, out referenceUtc))
            {
                snapshot.Warnings.Add("The time reference " + reference.Source + " did not answer.");
                return time;
            }

            // Read straight after the answer, so the skew is the clocks' difference and not the
            // time the capture took.
            TimeSpan skew = DateTime.UtcNow - referenceUtc;
            // Skew is positive when the local clock is ahead. Example: the local clock reads 3
            // seconds later than the reference, so SkewSeconds is 3.0.
            time.ReferenceUtc = referenceUtc;
            time.ReferenceSource = reference.Source;
            time.SkewSeconds = skew.TotalSeconds;
            // The severity comes from ClockSkew.Classify applied to the signed skew.
            time.SkewSeverity = ClockSkew.Classify(skew);
            return time;
        }

        /// <summary>
        /// Returns the ServiceControllerStatus name, such as "Running" or "Stopped", or one of two
        /// fixed strings when the status cannot be read.
        /// </summary>
        private static string ReadWindowsTimeServiceStatus(NetworkSnapshot snapshot)
        {
            try
            {
                using (var service = new ServiceController(WindowsTimeServiceName))
                {
                    // Reading Status is what queries the service manager, so this is where a
                    // missing service throws.
                    return service.Status.ToString();
                }
            }
            catch (InvalidOperationException)
            {
                // The service manager does not know the service.
                return "NotInstalled";
            }
            catch (Exception ex)
            {
                // Any other failure becomes a warning and "Unreadable", so the time step is never
                // lost because of the service.
                snapshot.Warnings.Add("The Windows Time service status could not be read: " + ex.GetType().Name + ": " + ex.Message);
                return "Unreadable";
            }
        }
    }
}
