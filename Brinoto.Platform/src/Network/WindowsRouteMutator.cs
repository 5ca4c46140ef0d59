/*
 * Reads, writes and removes one routing-table entry, identified by interface and destination
 * prefix, through the IP Helper forward-table functions. TryFind walks the native table from
 * GetIpForwardTable2 and picks the first row whose LUID, prefix length and masked destination
 * match the key; Observe, Apply and Remove all start from it. Apply either updates the metric of a
 * matching row that has the same next hop, or deletes the mismatching row and creates one built by
 * BuildRow. Revert recreates a present original through Apply and removes the route otherwise.
 * ToSockaddr and ReadAddress convert between NetworkAddress and the native address layout.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Platform.Interop;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Reads and replaces individual IP routes (routing table entries) through
    /// the iphelper API.  One route is one state key: its destination prefix
    /// and owning interface.  Restore recreates the observed next hop and metric.
    /// </summary>
    internal static class WindowsRouteMutator
    {
        /// <summary>
        /// Win32 status values compared against native results: the already-exists result after a
        /// create, and the two not-found results accepted after a delete.
        /// </summary>
        const uint ErrorObjectAlreadyExists = 5010;
        const uint ErrorNotFound = 1168;
        const uint ErrorFileNotFound = 2;
        /// <summary>
        /// Bounds the loop in Remove, so one call deletes at most 16 matching rows.
        /// </summary>
        const int MaximumRoutesPerKey = 16;

        /// <summary>
        /// Returns Unreadable for an unparsable key, a failed table read or a next hop of unknown
        /// family, and Absent when the interface has no index or no row matches. Otherwise it
        /// returns the route with the row's next hop and metric.
        /// </summary>
        internal static NetworkStateValue Observe(NetworkStateKey key)
        {
            NetworkInterfaceId id;
            NetworkAddress destination;
            int prefixLength;
            if (!NetworkStateVocabulary.TryReadInterface(key, out id) ||
                !NetworkStateVocabulary.TryReadRoutePrefix(
                    key, out destination, out prefixLength))
            {
                return NetworkStateValue.Unreadable();
            }
            uint index;
            // Only the success of this lookup matters here: an interface with no index counts as
            // having no route.
            if (!WindowsInterfaceResolver.TryGetIndex(id, out index))
            {
                return NetworkStateValue.Absent();
            }
            MibIpForwardRow2 row;
            LookupOutcome found = TryFind(id, destination, prefixLength, out row);
            if (found == LookupOutcome.NotFound) return NetworkStateValue.Absent();
            if (found != LookupOutcome.Found) return NetworkStateValue.Unreadable();

            NetworkAddress nextHop = ReadAddress(row.NextHop);
            if (nextHop == null) return NetworkStateValue.Unreadable();
            // The native unsigned metric is cast to int.
            return NetworkStateVocabulary.RouteValue(
                destination, prefixLength, nextHop, id, (int)row.Metric);
        }

        /// <summary>
        /// Applying an absent value deletes the route, so Apply also serves as removal. A present
        /// value needs a parsable next hop in the destination's family; a missing or invalid metric
        /// falls back to 0.
        /// </summary>
        internal static void Apply(NetworkStateKey key, NetworkStateValue desired)
        {
            if (!desired.IsPresent)
            {
                Remove(key);
                return;
            }
            NetworkInterfaceId id;
            NetworkAddress destination;
            int prefixLength;
            if (!NetworkStateVocabulary.TryReadInterface(key, out id) ||
                !NetworkStateVocabulary.TryReadRoutePrefix(
                    key, out destination, out prefixLength))
            {
                throw new NetworkMutationException(ErrorCode.NetworkApplyRejected,
                    "The route key could not be interpreted.");
            }
            uint index;
            if (!WindowsInterfaceResolver.TryGetIndex(id, out index))
            {
                throw new NetworkMutationException(ErrorCode.NetworkStateDrifted,
                    "The interface this route belongs to is not present.");
            }
            // A next hop of the other family is rejected before any table change, e.g. an IPv4
            // destination with next hop ::1.
            NetworkAddress nextHop = ReadField(desired, "nexthop");
            if (nextHop == null || nextHop.Family != destination.Family)
            {
                throw new NetworkMutationException(ErrorCode.NetworkApplyRejected,
                    "The route's next hop is missing or belongs to a different address family.");
            }
            int metric = ReadMetric(desired);

            // Built before the lookup, so the create call below always uses the desired next hop
            // and metric.
            MibIpForwardRow2 row = BuildRow(id, index, destination, prefixLength,
                nextHop, metric);
            MibIpForwardRow2 existing;
            // An Unreadable lookup is handled like NotFound here and goes straight to the create.
            if (TryFind(id, destination, prefixLength, out existing) == LookupOutcome.Found)
            {
                NetworkAddress existingNextHop = ReadAddress(existing.NextHop);
                if (existingNextHop != null && existingNextHop.Equals(nextHop))
                {
                    // SetIpForwardEntry2 updates just the metric when the
                    // destination, owner and next hop are unchanged.
                    existing.Metric = (uint)metric;
                    uint change = NativeMethods.SetIpForwardEntry2(ref existing);
                    if (change != 0)
                    {
                        throw WindowsInterfaceResolver.Fail(ErrorCode.NetworkApplyRejected,
                            "Updating an existing route", change);
                    }
                    return;
                }
                // Same destination, a different next hop: delete it first,
                // then add the desired one below.
                NativeMethods.DeleteIpForwardEntry2(ref existing);
            }
            uint create = NativeMethods.CreateIpForwardEntry2(ref row);
            if (create == ErrorObjectAlreadyExists)
            {
                // A concurrent writer re-added the same route between the
                // delete above and this call.  Treat it as a metric update.
                MibIpForwardRow2 refreshed = BuildRow(id, index, destination,
                    prefixLength, nextHop, metric);
                // The set result replaces the create result, so only a failed set is reported
                // below.
                create = NativeMethods.SetIpForwardEntry2(ref refreshed);
            }
            if (create != 0)
            {
                throw WindowsInterfaceResolver.Fail(ErrorCode.NetworkApplyRejected, string.Format(
                    CultureInfo.InvariantCulture, "Adding the route {0}/{1}",
                    destination.Canonical, prefixLength), create);
            }
        }

        /// <summary>
        /// Write back exactly the observed route.  An absent observation
        /// removes the route; a present one is recreated with the same next
        /// hop and metric.
        /// </summary>
        internal static void Revert(NetworkStateKey key, NetworkStateValue original)
        {
            if (original.IsPresent)
            {
                // An observed route is recreated by the same
                // metric-preserving path as a desired apply.
                Apply(key, original);
                return;
            }
            // An absent original means no route existed, so every matching route is deleted.
            Remove(key);
        }

        /// <summary>
        /// Deletes matching rows one at a time and re-reads the table before each delete. It stops
        /// when none remains, when a concurrent removal is seen, or after 16 deletions.
        /// </summary>
        static void Remove(NetworkStateKey key)
        {
            NetworkInterfaceId id;
            NetworkAddress destination;
            int prefixLength;
            if (!NetworkStateVocabulary.TryReadInterface(key, out id) ||
                !NetworkStateVocabulary.TryReadRoutePrefix(
                    key, out destination, out prefixLength))
            {
                throw new NetworkMutationException(ErrorCode.NetworkApplyRejected,
                    "The route key could not be interpreted.");
            }
            uint index;
            if (!WindowsInterfaceResolver.TryGetIndex(id, out index))
            {
                // The owning interface is gone, so its routes went with it.
                return;
            }
            // Several rows can share an interface and prefix, for example with different next
            // hops; TryFind returns only the first, so each pass removes one.
            for (int guard = 0; guard < MaximumRoutesPerKey; guard++)
            {
                MibIpForwardRow2 row;
                LookupOutcome found = TryFind(id, destination, prefixLength, out row);
                if (found == LookupOutcome.NotFound) return;
                if (found != LookupOutcome.Found)
                {
                    throw new NetworkMutationException(ErrorCode.NetworkApplyRejected,
                        "The route table could not be read before removing a route.");
                }
                uint status = NativeMethods.DeleteIpForwardEntry2(ref row);
                if (status == ErrorNotFound || status == ErrorFileNotFound)
                {
                    // A concurrent writer already removed this route.
                    return;
                }
                if (status != 0)
                {
                    throw WindowsInterfaceResolver.Fail(ErrorCode.NetworkApplyRejected, string.Format(
                        CultureInfo.InvariantCulture, "Removing the route {0}/{1}",
                        destination.Canonical, prefixLength), status);
                }
            }
        }

        /// <summary>
        /// TryFind's three-way result, which lets callers tell a missing route from a table that
        /// could not be read.
        /// </summary>
        enum LookupOutcome
        {
            Found,
            NotFound,
            Unreadable,
        }

        /// <summary>
        /// Searches the whole table for the destination's family and returns the first match; route
        /// stays an empty row unless the result is Found.
        /// </summary>
        static LookupOutcome TryFind(NetworkInterfaceId id, NetworkAddress destination,
            int prefixLength, out MibIpForwardRow2 route)
        {
            route = new MibIpForwardRow2();
            ushort family = destination.Family == AddressFamily.Ipv6
                ? NativeMethods.AfInet6 : NativeMethods.AfInet;
            // Mask the requested destination too, since the stored prefix is
            // already canonical, so one comparison decides a match.
            NetworkAddress wanted = destination.MaskToPrefix(prefixLength);
            IntPtr table = IntPtr.Zero;
            try
            {
                // Any nonzero status from the table read is reported as Unreadable.
                if (NativeMethods.GetIpForwardTable2(family, out table) != 0)
                {
                    return LookupOutcome.Unreadable;
                }
                // The table starts with a row count, padded to 8 bytes (the rows' alignment on
                // x86 and x64 alike), followed by packed rows.
                int count = Marshal.ReadInt32(table);
                IntPtr cursor = IntPtr.Add(table, 8);
                // Rows are stepped by the managed struct size, which must equal the native row
                // size for the offsets to line up.
                int size = Marshal.SizeOf(typeof(MibIpForwardRow2));
                for (int i = 0; i < count; i++)
                {
                    MibIpForwardRow2 row = (MibIpForwardRow2)Marshal.PtrToStructure(
                        IntPtr.Add(cursor, i * size), typeof(MibIpForwardRow2));
                    // Checks run cheapest first: LUID, then prefix length, then the decoded
                    // address. Rows whose address family cannot be decoded are skipped.
                    if (row.InterfaceLuid != id.Luid) continue;
                    if (row.DestinationPrefixLength != prefixLength) continue;
                    NetworkAddress rowDestination = ReadAddress(row.DestinationPrefix);
                    if (rowDestination == null) continue;
                    if (!rowDestination.Equals(wanted)) continue;
                    route = row;
                    return LookupOutcome.Found;
                }
                return LookupOutcome.NotFound;
            }
            finally
            {
                // The table is freed on every exit path, including the early Found return.
                if (table != IntPtr.Zero) NativeMethods.FreeMibTable(table);
            }
        }

        /// <summary>
        /// Starts from the defaults set by InitializeIpForwardEntry, then sets the interface,
        /// masked destination, next hop and metric. A null next hop becomes the family's
        /// unspecified address.
        /// </summary>
        static MibIpForwardRow2 BuildRow(NetworkInterfaceId id, uint index,
            NetworkAddress destination, int prefixLength,
            NetworkAddress nextHop, int metric)
        {
            MibIpForwardRow2 row = new MibIpForwardRow2();
            NativeMethods.InitializeIpForwardEntry(ref row);
            row.InterfaceLuid = id.Luid;
            row.InterfaceIndex = index;
            row.DestinationPrefix = ToSockaddr(destination.MaskToPrefix(prefixLength));
            // prefixLength is narrowed to a byte here.
            row.DestinationPrefixLength = (byte)prefixLength;
            row.NextHop = ToSockaddr(
                nextHop ?? NetworkAddress.Unspecified(destination.Family));
            row.Metric = (uint)metric;
            return row;
        }

        static SockaddrInet ToSockaddr(NetworkAddress address)
        {
            SockaddrInet value = new SockaddrInet();
            byte[] bytes = address.GetBytes();
            if (address.Family == AddressFamily.Ipv4)
            {
                value.Family = NativeMethods.AfInet;
                value.Ipv4Address = BitConverter.ToUInt32(bytes, 0);
                return value;
            }
            value.Family = NativeMethods.AfInet6;
            value.Ipv6Word0 = BitConverter.ToUInt32(bytes, 0);
            value.Ipv6Word1 = BitConverter.ToUInt32(bytes, 4);
            value.Ipv6Word2 = BitConverter.ToUInt32(bytes, 8);
            value.Ipv6Word3 = BitConverter.ToUInt32(bytes, 12);
            return value;
        }

        /// <summary>
        /// Returns null for any family other than IPv4 and IPv6; callers treat that as unreadable
        /// or skip the row.
        /// </summary>
        internal static NetworkAddress ReadAddress(SockaddrInet value)
        {
            if (value.Family == NativeMethods.AfInet)
            {
                return NetworkAddress.FromBytes(BitConverter.GetBytes(value.Ipv4Address));
            }
            if (value.Family != NativeMethods.AfInet6) return null;
            byte[] bytes = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(value.Ipv6Word0), 0, bytes, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(value.Ipv6Word1), 0, bytes, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(value.Ipv6Word2), 0, bytes, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(value.Ipv6Word3), 0, bytes, 12, 4);
            return NetworkAddress.FromBytes(bytes);
        }

        /// <summary>
        /// Returns null when the field is missing or not an address, leaving the rejection to the
        /// caller.
        /// </summary>
        static NetworkAddress ReadField(NetworkStateValue value, string field)
        {
            NetworkAddress address;
            if (!NetworkAddress.TryParse(value.Find(field), out address))
            {
                return null;
            }
            return address;
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, so a missing, signed, padded or overflowing
        /// metric such as "-5", " 5" or "99999999999" falls back to 0.
        /// </summary>
        static int ReadMetric(NetworkStateValue value)
        {
            int metric;
            string text = value.Find("metric");
            if (string.IsNullOrEmpty(text) || !int.TryParse(
                text, NumberStyles.None, CultureInfo.InvariantCulture, out metric) ||
                metric < 0)
            {
                return 0;
            }
            return metric;
        }
    }
}
