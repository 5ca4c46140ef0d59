using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Brinoto.Platform.Interop;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Reads a whole IP forwarding table through the IP Helper API, for the readers that need
    /// every route rather than one.
    /// </summary>
    internal static class WindowsRouteTable
    {
        /// <summary>
        /// Every row of the IPv4 (<see cref="NativeMethods.AfInet"/>) or IPv6
        /// (<see cref="NativeMethods.AfInet6"/>) table, copied out before the table is freed.
        /// </summary>
        /// <exception cref="PlatformQueryException">The table could not be read.</exception>
        internal static IList<MibIpForwardRow2> Read(ushort family)
        {
            var rows = new List<MibIpForwardRow2>();
            IntPtr table = IntPtr.Zero;
            try
            {
                uint status = NativeMethods.GetIpForwardTable2(family, out table);
                if (status != 0)
                {
                    throw new PlatformQueryException(string.Format(
                        CultureInfo.InvariantCulture,
                        "GetIpForwardTable2 failed with Win32 error {0}.",
                        status));
                }
                // The row count, then the rows from offset 8, as in WindowsRouteMutator.
                int count = Marshal.ReadInt32(table);
                IntPtr cursor = IntPtr.Add(table, 8);
                int size = Marshal.SizeOf(typeof(MibIpForwardRow2));
                for (int i = 0; i < count; i++)
                {
                    rows.Add((MibIpForwardRow2)Marshal.PtrToStructure(
                        IntPtr.Add(cursor, i * size), typeof(MibIpForwardRow2)));
                }
                return rows;
            }
            finally
            {
                if (table != IntPtr.Zero) NativeMethods.FreeMibTable(table);
            }
        }
    }
}
