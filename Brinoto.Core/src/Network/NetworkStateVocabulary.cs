using System;
using System.Collections.Generic;
using System.Globalization;

namespace Brinoto.Core.Network
{
    /// <summary>
    /// The one spelling of route and name-server keys and values, shared by the planner, which
    /// writes desired states, and the providers, which read them and write what they observe.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A route key's scope is <c>destination/prefix%luid=…</c>, under the kind of the destination's
    /// family. A name-server key's scope is <c>ipv4%luid=…</c> or <c>ipv6%luid=…</c>, under
    /// <see cref="NetworkStateKind.Resolver"/>.
    /// </para>
    /// <para>
    /// A route value has the fields destination, prefix, nexthop, interface and metric. A
    /// name-server value has family, dhcp, and one field per server, server.0 onwards, in order.
    /// An observed value and a desired value that describe the same state are written the same
    /// way, so their fingerprints match.
    /// </para>
    /// </remarks>
    public static class NetworkStateVocabulary
    {
        private const char InterfaceSeparator = '%';
        private const string Ipv4Scope = "ipv4";
        private const string Ipv6Scope = "ipv6";
        private const string ServerFieldPrefix = "server.";

        public static NetworkStateKey RouteKey(NetworkAddress destination, int prefixLength, NetworkInterfaceId interfaceId)
        {
            if (destination == null) throw new ArgumentNullException("destination");
            if (interfaceId == null) throw new ArgumentNullException("interfaceId");
            if (prefixLength < 0 || prefixLength > destination.BitLength) throw new ArgumentOutOfRangeException("prefixLength");

            string scope = string.Format(
                CultureInfo.InvariantCulture,
                "{0}/{1}{2}{3}",
                destination.Canonical,
                prefixLength,
                InterfaceSeparator,
                interfaceId.Canonical);
            return new NetworkStateKey(RouteKind(destination.Family), scope);
        }

        public static NetworkStateValue RouteValue(
            NetworkAddress destination,
            int prefixLength,
            NetworkAddress nextHop,
            NetworkInterfaceId interfaceId,
            int metric)
        {
            if (destination == null) throw new ArgumentNullException("destination");
            if (nextHop == null) throw new ArgumentNullException("nextHop");
            if (interfaceId == null) throw new ArgumentNullException("interfaceId");

            return NetworkStateValue.Present(
                "destination", destination.Canonical,
                "prefix", prefixLength.ToString(CultureInfo.InvariantCulture),
                "nexthop", nextHop.Canonical,
                "interface", interfaceId.Canonical,
                "metric", metric.ToString(CultureInfo.InvariantCulture));
        }

        public static NetworkStateKey DnsKey(AddressFamily family, NetworkInterfaceId interfaceId)
        {
            if (interfaceId == null) throw new ArgumentNullException("interfaceId");

            return new NetworkStateKey(
                NetworkStateKind.Resolver,
                FamilyScope(family) + InterfaceSeparator + interfaceId.Canonical);
        }

        /// <summary>
        /// A name-server list. <paramref name="dhcp"/> says the list is the one the network hands out
        /// rather than one set on the adapter.
        /// </summary>
        public static NetworkStateValue DnsValue(AddressFamily family, IList<NetworkAddress> servers, bool dhcp)
        {
            var fields = new List<NetworkStateField>();
            fields.Add(new NetworkStateField("family", FamilyScope(family)));
            fields.Add(new NetworkStateField("dhcp", dhcp ? "true" : "false"));
            if (servers != null)
            {
                int index = 0;
                foreach (NetworkAddress server in servers)
                {
                    if (server == null)
                    {
                        continue;
                    }
                    fields.Add(new NetworkStateField(
                        ServerFieldPrefix + index.ToString(CultureInfo.InvariantCulture),
                        server.Canonical));
                    index++;
                }
            }
            return NetworkStateValue.Present(fields);
        }

        /// <summary>Reads the interface a route or name-server key names.</summary>
        public static bool TryReadInterface(NetworkStateKey key, out NetworkInterfaceId interfaceId)
        {
            interfaceId = null;
            if (key == null)
            {
                return false;
            }

            int separator = key.Scope.LastIndexOf(InterfaceSeparator);
            if (separator < 0)
            {
                return false;
            }
            return NetworkInterfaceId.TryParse(key.Scope.Substring(separator + 1), out interfaceId);
        }

        /// <summary>Reads the address family a key is about.</summary>
        public static bool TryReadFamily(NetworkStateKey key, out AddressFamily family)
        {
            family = AddressFamily.Ipv4;
            if (key == null)
            {
                return false;
            }

            switch (key.Kind)
            {
                case NetworkStateKind.Ipv4DefaultRoute:
                    family = AddressFamily.Ipv4;
                    return true;
                case NetworkStateKind.Ipv6DefaultRoute:
                    family = AddressFamily.Ipv6;
                    return true;
                case NetworkStateKind.Resolver:
                    string head = Head(key);
                    if (string.Equals(head, Ipv4Scope, StringComparison.Ordinal))
                    {
                        family = AddressFamily.Ipv4;
                        return true;
                    }
                    if (string.Equals(head, Ipv6Scope, StringComparison.Ordinal))
                    {
                        family = AddressFamily.Ipv6;
                        return true;
                    }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>Reads the destination prefix a route key names.</summary>
        public static bool TryReadRoutePrefix(NetworkStateKey key, out NetworkAddress destination, out int prefixLength)
        {
            destination = null;
            prefixLength = 0;
            if (key == null || (key.Kind != NetworkStateKind.Ipv4DefaultRoute && key.Kind != NetworkStateKind.Ipv6DefaultRoute))
            {
                return false;
            }

            string head = Head(key);
            if (head == null)
            {
                return false;
            }

            int slash = head.IndexOf('/');
            if (slash <= 0)
            {
                return false;
            }

            NetworkAddress parsed;
            int length;
            if (!NetworkAddress.TryParse(head.Substring(0, slash), out parsed) ||
                !int.TryParse(head.Substring(slash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out length) ||
                length > parsed.BitLength ||
                RouteKind(parsed.Family) != key.Kind)
            {
                return false;
            }

            destination = parsed;
            prefixLength = length;
            return true;
        }

        /// <summary>The servers of a name-server value, in order; unreadable entries are left out.</summary>
        public static IList<NetworkAddress> ReadResolvers(NetworkStateValue value)
        {
            var result = new List<NetworkAddress>();
            if (value == null || !value.IsPresent)
            {
                return result;
            }

            for (int index = 0; index < NetworkStateValue.MaximumFieldCount; index++)
            {
                string text = value.Find(ServerFieldPrefix + index.ToString(CultureInfo.InvariantCulture));
                if (text == null)
                {
                    break;
                }

                NetworkAddress server;
                if (NetworkAddress.TryParse(text, out server))
                {
                    result.Add(server);
                }
            }
            return result;
        }

        /// <summary>True when a name-server value is the list the network hands out.</summary>
        public static bool IsDhcpResolvers(NetworkStateValue value)
        {
            return value != null && value.IsPresent &&
                   string.Equals(value.Find("dhcp"), "true", StringComparison.Ordinal);
        }

        private static NetworkStateKind RouteKind(AddressFamily family)
        {
            return family == AddressFamily.Ipv6 ? NetworkStateKind.Ipv6DefaultRoute : NetworkStateKind.Ipv4DefaultRoute;
        }

        private static string FamilyScope(AddressFamily family)
        {
            return family == AddressFamily.Ipv6 ? Ipv6Scope : Ipv4Scope;
        }

        private static string Head(NetworkStateKey key)
        {
            int separator = key.Scope.LastIndexOf(InterfaceSeparator);
            return separator < 0 ? null : key.Scope.Substring(0, separator);
        }
    }
}
