/*
 * Translates between a persisted interface identity, made of a LUID and an optional adapter GUID,
 * and the live interface index, and reads per-family interface settings through IP Helper calls.
 * Each Try method reports failure by returning false with a zeroed or null output instead of
 * throwing; a non-zero Win32 result, or a LUID or index of zero, counts as failure. The metric and
 * MTU readers first resolve the index, so a stale LUID fails early. They then fetch the interface
 * row and check that it describes the requested interface before trusting its numbers.
 * MeansNotFound and Fail help classify and report Win32 results.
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
    /// Resolves a persisted 64-bit interface LUID against live IP Helper state
    /// and Win32 identity conversions. Pure read-only: never adds or removes a
    /// route, and never writes.
    /// </summary>
    public static class WindowsInterfaceResolver
    {
        /// <summary>
        /// These are the Win32 results MeansNotFound treats as the interface being absent.
        /// </summary>
        private const uint ErrorFileNotFound = 0x00000002u;
        private const uint ErrorInvalidParameter = 0x00000057u;

        public static bool TryGetIndex(NetworkInterfaceId id, out uint index)
        {
            index = 0u;
            if (id == null)
            {
                return false;
            }
            var luid = id.Luid;
            var result = NativeMethods.ConvertInterfaceLuidToIndex(ref luid, out index);
            if (result != 0u)
            {
                index = 0u;
                return false;
            }
            // A call that succeeds but still yields index 0 is treated as not found, because 0 is
            // not a usable index.
            return index != 0u;
        }

        public static bool TryGetId(uint index, out NetworkInterfaceId id)
        {
            id = null;
            if (index == 0u)
            {
                return false;
            }
            ulong luid;
            var luidResult = NativeMethods.ConvertInterfaceIndexToLuid(index, out luid);
            if (luidResult != 0u)
            {
                return false;
            }
            if (luid == 0UL)
            {
                return false;
            }
            Guid guid;
            string guidText = null;
            // The GUID is optional: if this conversion fails, the id is still returned with the
            // LUID and a null GUID.
            if (NativeMethods.ConvertInterfaceLuidToGuid(ref luid, out guid) == 0u)
            {
                guidText = guid.ToString("B", CultureInfo.InvariantCulture);
            }
            id = new NetworkInterfaceId(luid, guidText);
            return true;
        }

        public static bool TryGetIdFromGuid(string adapterGuid, out NetworkInterfaceId id)
        {
            id = null;
            if (string.IsNullOrEmpty(adapterGuid))
            {
                return false;
            }
            Guid guid;
            try
            {
                // The Guid constructor throws on text it cannot parse, and both parse failures
                // below become false.
                guid = new Guid(adapterGuid);
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
            ulong luid;
            var result = NativeMethods.ConvertInterfaceGuidToLuid(ref guid, out luid);
            if (result != 0u)
            {
                return false;
            }
            if (luid == 0UL)
            {
                return false;
            }
            // The GUID is stored in the same braced "B" form TryGetId produces, whatever form the
            // caller passed in.
            id = new NetworkInterfaceId(luid, guid.ToString("B", CultureInfo.InvariantCulture));
            return true;
        }

        public static bool TryGetInterfaceMetric(NetworkInterfaceId id, AddressFamily family, out int metric)
        {
            metric = 0;
            if (id == null)
            {
                return false;
            }
            uint index;
            // Resolving the index first both rejects a LUID that no longer exists and supplies the
            // index the returned row is checked against.
            if (!TryGetIndex(id, out index))
            {
                return false;
            }
            var row = new MibIpInterfaceRow();
            row.Family = (family == AddressFamily.Ipv6) ? NativeMethods.AfInet6 : NativeMethods.AfInet;
            row.InterfaceLuid = id.Luid;
            row.ZoneIndices = new uint[16];
            uint result;
            try
            {
                result = NativeMethods.GetIpInterfaceEntry(ref row);
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            if (result != 0u)
            {
                return false;
            }
            // The row must echo back the same LUID, index and family that were asked for before
            // its metric is used.
            if (row.InterfaceLuid != id.Luid ||
                row.InterfaceIndex != index ||
                row.Family != ((family == AddressFamily.Ipv6) ? NativeMethods.AfInet6 : NativeMethods.AfInet))
            {
                return false;
            }
            // Values above 100000 are refused, so a returned metric always lies in 0..100000.
            if (row.Metric > 100000u)
            {
                return false;
            }
            metric = (int)row.Metric;
            return true;
        }

        public static bool TryGetMtu(NetworkInterfaceId id, AddressFamily family, out int mtu)
        {
            mtu = 0;
            if (id == null)
            {
                return false;
            }
            uint index;
            if (!TryGetIndex(id, out index))
            {
                return false;
            }
            var row = new MibIpInterfaceRow();
            row.Family = (family == AddressFamily.Ipv6) ? NativeMethods.AfInet6 : NativeMethods.AfInet;
            row.InterfaceLuid = id.Luid;
            row.ZoneIndices = new uint[16];
            uint result;
            try
            {
                result = NativeMethods.GetIpInterfaceEntry(ref row);
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            if (result != 0u)
            {
                return false;
            }
            if (row.InterfaceLuid != id.Luid || row.InterfaceIndex != index)
            {
                return false;
            }
            // An MTU of 0 or above 65535 is refused, so a returned MTU always lies in 1..65535.
            if (row.NlMtu == 0u || row.NlMtu > 65535u)
            {
                return false;
            }
            mtu = (int)row.NlMtu;
            return true;
        }

        internal static bool MeansNotFound(uint win32Result)
        {
            return win32Result == ErrorFileNotFound || win32Result == ErrorInvalidParameter;
        }

        /// <summary>
        /// Builds the exception without throwing it, so the caller throws; the message reads like
        /// "X failed with Win32 error 5.", with the code in decimal.
        /// </summary>
        internal static NetworkMutationException Fail(
            ErrorCode code, string what, uint win32Result)
        {
            return new NetworkMutationException(
                code,
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} failed with Win32 error {1}.",
                    what,
                    win32Result));
        }
    }
}
