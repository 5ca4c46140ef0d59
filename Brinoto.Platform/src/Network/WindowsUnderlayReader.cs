using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Brinoto.Core.Network;
using Brinoto.Platform.Interop;
using AddressFamily = Brinoto.Core.Network.AddressFamily;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Reads the host's adapters from the framework and its default routes from the IP Helper
    /// route tables. Pure read-only.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An adapter is identified by the LUID its GUID converts to, which is what the route rows
    /// name, so the two halves of the snapshot refer to each other. Its on-link networks are its
    /// unicast prefixes.
    /// </para>
    /// <para>
    /// A default route's metric is the effective one Windows orders by: the route's own metric
    /// plus its interface's metric for that family.
    /// </para>
    /// </remarks>
    public sealed class WindowsUnderlayReader : IUnderlayReader
    {
        /// <summary>IF_TYPE_PROP_VIRTUAL, the type Wintun and WireGuard adapters report; the framework's enum does not name it.</summary>
        private const int PropVirtualInterfaceType = 53;

        /// <summary>Windows's own transition tunnels, which are not another program's VPN.</summary>
        private static readonly string[] SystemTunnelMarkers = { "Teredo", "ISATAP", "6to4", "IP-HTTPS" };

        /// <summary>Driver descriptions of VPN adapters that report themselves as Ethernet.</summary>
        private static readonly string[] VpnAdapterMarkers = { "TAP-Windows", "TAP-Win32", "Wintun", "WireGuard" };

        private readonly string _tunnelInterfaceName;

        /// <param name="tunnelInterfaceName">The name this product's tunnel adapter is created with.</param>
        public WindowsUnderlayReader(string tunnelInterfaceName)
        {
            if (string.IsNullOrEmpty(tunnelInterfaceName)) throw new ArgumentException("A tunnel interface name is required.", "tunnelInterfaceName");

            _tunnelInterfaceName = tunnelInterfaceName;
        }

        /// <exception cref="PlatformQueryException">A route table could not be read.</exception>
        public NetworkUnderlay Read()
        {
            var interfaces = new List<UnderlayInterface>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                NetworkInterfaceId id;
                // On Windows the framework's Id is the adapter's registry GUID.
                if (!WindowsInterfaceResolver.TryGetIdFromGuid(adapter.Id, out id))
                {
                    continue;
                }

                bool isBrinotoTunnel = string.Equals(adapter.Name, _tunnelInterfaceName, StringComparison.OrdinalIgnoreCase);
                var entry = new UnderlayInterface(
                    id,
                    adapter.Name,
                    adapter.OperationalStatus == OperationalStatus.Up,
                    !isBrinotoTunnel && IsForeignTunnel(adapter),
                    isBrinotoTunnel);

                foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    NetworkAddress address;
                    // A scoped link-local address ("fe80::1%12") does not parse and is left out;
                    // no server is reached through one.
                    if (NetworkAddress.TryParse(unicast.Address.ToString(), out address)
                        && unicast.PrefixLength >= 0 && unicast.PrefixLength <= address.BitLength)
                    {
                        entry.AddOnLinkPrefix(address.MaskToPrefix(unicast.PrefixLength), unicast.PrefixLength);
                    }
                }

                interfaces.Add(entry);
            }

            var routes = new List<UnderlayDefaultRoute>();
            AddDefaultRoutes(NativeMethods.AfInet, AddressFamily.Ipv4, interfaces, routes);
            AddDefaultRoutes(NativeMethods.AfInet6, AddressFamily.Ipv6, interfaces, routes);
            return new NetworkUnderlay(interfaces, routes);
        }

        private static void AddDefaultRoutes(
            ushort nativeFamily, AddressFamily family, IList<UnderlayInterface> interfaces, IList<UnderlayDefaultRoute> routes)
        {
            foreach (MibIpForwardRow2 row in WindowsRouteTable.Read(nativeFamily))
            {
                if (row.DestinationPrefixLength != 0 || row.InterfaceLuid == 0UL)
                {
                    continue;
                }

                NetworkAddress nextHop = WindowsRouteMutator.ReadAddress(row.NextHop);
                if (nextHop == null)
                {
                    continue;
                }

                // The enumerated adapter's identity carries its GUID; a route on an adapter the
                // framework did not list still names its LUID.
                NetworkInterfaceId id = new NetworkInterfaceId(row.InterfaceLuid, null);
                foreach (UnderlayInterface candidate in interfaces)
                {
                    if (candidate.Id.Equals(id))
                    {
                        id = candidate.Id;
                        break;
                    }
                }

                long metric = row.Metric;
                int interfaceMetric;
                if (WindowsInterfaceResolver.TryGetInterfaceMetric(id, family, out interfaceMetric))
                {
                    metric += interfaceMetric;
                }

                routes.Add(new UnderlayDefaultRoute(id, nextHop, (int)Math.Min(int.MaxValue, metric)));
            }
        }

        private static bool IsForeignTunnel(NetworkInterface adapter)
        {
            string description = adapter.Description ?? string.Empty;
            NetworkInterfaceType type = adapter.NetworkInterfaceType;

            if (type == NetworkInterfaceType.Tunnel)
            {
                return !ContainsAny(description, SystemTunnelMarkers);
            }

            return type == NetworkInterfaceType.Ppp
                || (int)type == PropVirtualInterfaceType
                || ContainsAny(description, VpnAdapterMarkers);
        }

        private static bool ContainsAny(string text, string[] markers)
        {
            foreach (string marker in markers)
            {
                if (text.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
