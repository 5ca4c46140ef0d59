using System;
using System.Collections.Generic;

namespace Brinoto.Core.Network
{
    /// <summary>
    /// The host's adapters and default routes as read at one moment, before any change is planned.
    /// </summary>
    public sealed class NetworkUnderlay
    {
        private readonly List<UnderlayInterface> _interfaces;
        private readonly List<UnderlayDefaultRoute> _defaultRoutes;

        public NetworkUnderlay(IEnumerable<UnderlayInterface> interfaces, IEnumerable<UnderlayDefaultRoute> defaultRoutes)
        {
            if (interfaces == null) throw new ArgumentNullException("interfaces");
            if (defaultRoutes == null) throw new ArgumentNullException("defaultRoutes");

            _interfaces = new List<UnderlayInterface>();
            foreach (UnderlayInterface item in interfaces)
            {
                if (item != null) _interfaces.Add(item);
            }

            _defaultRoutes = new List<UnderlayDefaultRoute>();
            foreach (UnderlayDefaultRoute route in defaultRoutes)
            {
                if (route != null) _defaultRoutes.Add(route);
            }
        }

        /// <summary>Every adapter that was enumerated.</summary>
        public IList<UnderlayInterface> Interfaces { get { return _interfaces.AsReadOnly(); } }

        /// <summary>The enumerated adapter with the identity, or null when it was not enumerated.</summary>
        public UnderlayInterface Find(NetworkInterfaceId id)
        {
            if (id == null)
            {
                return null;
            }

            foreach (UnderlayInterface item in _interfaces)
            {
                if (item.Id.Equals(id))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// The family's default routes, lowest metric first; routes on an adapter known to be down
        /// are left out. Routes of equal metric keep the order they were read in.
        /// </summary>
        public IEnumerable<UnderlayDefaultRoute> DefaultRoutesFor(AddressFamily family)
        {
            var result = new List<UnderlayDefaultRoute>();
            foreach (UnderlayDefaultRoute route in _defaultRoutes)
            {
                if (route.Family != family)
                {
                    continue;
                }

                UnderlayInterface owner = Find(route.InterfaceId);
                if (owner != null && !owner.IsUp)
                {
                    continue;
                }

                // Insertion after every route of lower or equal metric keeps the sort stable.
                int index = result.Count;
                while (index > 0 && result[index - 1].Metric > route.Metric)
                {
                    index--;
                }
                result.Insert(index, route);
            }
            return result;
        }

        /// <summary>The default route the host prefers for the family, or null when it has none.</summary>
        public UnderlayDefaultRoute PreferredDefaultRoute(AddressFamily family)
        {
            foreach (UnderlayDefaultRoute route in DefaultRoutesFor(family))
            {
                return route;
            }
            return null;
        }

        /// <summary>True when traffic of the family can leave the host at all.</summary>
        public bool HasEgress(AddressFamily family)
        {
            return PreferredDefaultRoute(family) != null;
        }
    }

    /// <summary>One adapter of the host, as enumerated.</summary>
    public sealed class UnderlayInterface
    {
        private readonly List<NetworkAddress> _prefixes = new List<NetworkAddress>();
        private readonly List<int> _prefixLengths = new List<int>();

        public UnderlayInterface(NetworkInterfaceId id, string name, bool isUp, bool isForeignTunnel, bool isBrinotoTunnel)
        {
            if (id == null) throw new ArgumentNullException("id");

            Id = id;
            Name = name ?? string.Empty;
            IsUp = isUp;
            IsForeignTunnel = isForeignTunnel;
            IsBrinotoTunnel = isBrinotoTunnel;
        }

        public NetworkInterfaceId Id { get; private set; }

        /// <summary>The adapter's name as the system shows it.</summary>
        public string Name { get; private set; }

        /// <summary>True when the adapter is operational.</summary>
        public bool IsUp { get; private set; }

        /// <summary>True when the adapter belongs to another VPN or tunnel program.</summary>
        public bool IsForeignTunnel { get; private set; }

        /// <summary>True when the adapter is one of this product's tunnel adapters.</summary>
        public bool IsBrinotoTunnel { get; private set; }

        /// <summary>Records one of the networks the adapter is directly attached to.</summary>
        public void AddOnLinkPrefix(NetworkAddress prefix, int prefixLength)
        {
            if (prefix == null) throw new ArgumentNullException("prefix");
            if (prefixLength < 0 || prefixLength > prefix.BitLength) throw new ArgumentOutOfRangeException("prefixLength");

            _prefixes.Add(prefix);
            _prefixLengths.Add(prefixLength);
        }

        /// <summary>True when the address lies in a network the adapter is directly attached to.</summary>
        public bool IsOnLink(NetworkAddress address)
        {
            if (address == null)
            {
                return false;
            }

            for (int index = 0; index < _prefixes.Count; index++)
            {
                if (address.IsInPrefix(_prefixes[index], _prefixLengths[index]))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>One default route of the host.</summary>
    public sealed class UnderlayDefaultRoute
    {
        public UnderlayDefaultRoute(NetworkInterfaceId interfaceId, NetworkAddress nextHop, int metric)
        {
            if (interfaceId == null) throw new ArgumentNullException("interfaceId");
            if (nextHop == null) throw new ArgumentNullException("nextHop");

            InterfaceId = interfaceId;
            NextHop = nextHop;
            Metric = metric;
        }

        /// <summary>The adapter the route leaves through.</summary>
        public NetworkInterfaceId InterfaceId { get; private set; }

        /// <summary>The gateway; the unspecified address of the family for an on-link route.</summary>
        public NetworkAddress NextHop { get; private set; }

        /// <summary>The route's effective metric: lower is preferred.</summary>
        public int Metric { get; private set; }

        /// <summary>The route's family, which is its next hop's.</summary>
        public AddressFamily Family { get { return NextHop.Family; } }
    }
}
