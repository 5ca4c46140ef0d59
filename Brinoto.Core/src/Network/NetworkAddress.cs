using System;
using System.Collections.Generic;
using System.Globalization;

namespace Brinoto.Core.Network
{
    /// <summary>
    /// A literal IP address, held as the bytes it names and the way it writes them.
    /// </summary>
    public sealed class NetworkAddress : IEquatable<NetworkAddress>
    {
        /// <summary>
        /// Never null once built: every path into the constructor hands it either 4 or 16 bytes, so
        /// Ipv4 always means four bytes and Ipv6 sixteen.
        /// </summary>
        private readonly AddressFamily _family;
        private readonly byte[] _bytes;
        private readonly string _canonical;

        private NetworkAddress(AddressFamily family, byte[] bytes)
        {
            _family = family;
            // The array is kept, not copied; callers pass a fresh array, and GetBytes hands out
            // only clones, so nothing outside can change an address after it is built.
            _bytes = bytes;
            // Computed once here because Equals and GetHashCode both compare this string, and the
            // bytes never change afterwards.
            _canonical = Format(family, bytes);
        }

        /// <summary>The family the address belongs to.</summary>
        public AddressFamily Family { get { return _family; } }

        /// <summary>A copy of the bytes the address is made of, in the order it writes them.</summary>
        public byte[] GetBytes() { return (byte[])_bytes.Clone(); }

        /// <summary>How many bits the address is: 32 or 128.</summary>
        public int BitLength { get { return _bytes.Length * 8; } }

        /// <summary>The address written one way, so two spellings of it compare equal.</summary>
        /// <remarks>
        /// Lower-case, full width, unabbreviated. Two addresses are the same address when their
        /// canonical forms are the same.
        /// </remarks>
        public string Canonical { get { return _canonical; } }

        /// <summary>True when the address names nothing, being all zeroes.</summary>
        public bool IsUnspecified
        {
            get
            {
                // An empty loop cannot occur because the array is always 4 or 16 bytes long.
                for (var i = 0; i < _bytes.Length; i++)
                {
                    if (_bytes[i] != 0) return false;
                }
                return true;
            }
        }

        /// <summary>True when the address cannot serve as a tunnel address.</summary>
        /// <remarks>
        /// Decided on the bytes of each family: loopback is 127/8 and ::1, link-local is
        /// 169.254/16 and fe80::/10, 224.0.0.0 and above and ff00::/8 are refused, and so is
        /// the all-zero unspecified address.
        /// </remarks>
        public bool IsUnroutableForTunnel
        {
            get
            {
                if (_family == AddressFamily.Ipv4)
                {
                    // Checks run on the bytes, so the outcome does not depend on how the address
                    // was spelled.
                    if (_bytes[0] == 127) return true;
                    if (_bytes[0] == 169 && _bytes[1] == 254) return true;
                    if (_bytes[0] >= 224) return true;
                    return IsUnspecified;
                }

                // Any family other than Ipv4 reaches here, so the array is sixteen bytes; a first
                // byte of 255 is ff00::/8.
                if (_bytes[0] == 255) return true;
                // fe80::/10 fixes the first ten bits, so the whole first byte and only the top two
                // bits of the second byte are compared: fe80 through febf match.
                if ((_bytes[0] & 0xFF) == 0xFE && (_bytes[1] & 0xC0) == 0x80) return true;
                var isLoopback = true;
                // The first fifteen bytes must all be zero for ::1; the last byte decides it
                // below.
                for (var i = 0; i < 15; i++)
                {
                    if (_bytes[i] != 0) { isLoopback = false; break; }
                }
                if (isLoopback && _bytes[15] == 1) return true;
                // Reached when the first fifteen bytes are zero but the last is neither 1 nor
                // anything that made it loopback; only all zeroes is refused here.
                return IsUnspecified;
            }
        }

        /// <summary>The address of the network its prefix selects, the rest zeroed.</summary>
        public NetworkAddress MaskToPrefix(int prefixLength)
        {
            // Zero is allowed and masks every bit; the full bit length is allowed and changes
            // nothing.
            if (prefixLength < 0 || prefixLength > BitLength)
            {
                throw new ArgumentOutOfRangeException("prefixLength");
            }

            var masked = (byte[])_bytes.Clone();
            for (var bit = prefixLength; bit < BitLength; bit++)
            {
                // Bit 0 is the high bit of byte 0, so the shift counts from the left within each
                // byte.
                masked[bit / 8] &= (byte)~(1 << (7 - (bit % 8)));
            }
            return new NetworkAddress(_family, masked);
        }

        /// <summary>True when the address lies in the network the prefix names.</summary>
        /// <remarks>
        /// The address need not be the network address itself, so a match is the network each
        /// of them names under the prefix length being the same.
        /// </remarks>
        public bool IsInPrefix(NetworkAddress prefix, int prefixLength)
        {
            if (prefix == null) throw new ArgumentNullException("prefix");
            // Different families never match, and this also keeps MaskToPrefix from being called
            // with a prefix length sized for the other family.
            if (prefix._family != _family) return false;
            return MaskToPrefix(prefixLength).Equals(prefix.MaskToPrefix(prefixLength));
        }

        /// <summary>Parses the text form an address is written in, in either family.</summary>
        public static NetworkAddress Parse(string text)
        {
            NetworkAddress address;
            if (!TryParse(text, out address))
            {
                throw new FormatException("Not a valid IP address.");
            }
            return address;
        }

        /// <summary>Tries to parse the text form an address is written in, in either family.</summary>
        public static bool TryParse(string text, out NetworkAddress address)
        {
            address = null;
            // Null and empty both fail without throwing, so Parse reports them as a
            // FormatException.
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // A scoped IPv6 address names an adapter by number, and the number depends on the
            // machine, so it is rejected.
            if (text.IndexOf('%') >= 0)
            {
                return false;
            }

            byte[] bytes;
            // Any colon selects IPv6, so a text with a colon never falls back to the IPv4 reader;
            // an embedded dotted IPv4 tail fails the hex group reader.
            if (text.IndexOf(':') >= 0)
            {
                if (!TryParseIpv6(text, out bytes)) return false;
                address = new NetworkAddress(AddressFamily.Ipv6, bytes);
                return true;
            }

            if (!TryParseIpv4(text, out bytes)) return false;
            address = new NetworkAddress(AddressFamily.Ipv4, bytes);
            return true;
        }

        /// <summary>Wraps bytes already read off the network as an address.</summary>
        public static NetworkAddress FromBytes(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            // Cloned so later changes to the caller's array cannot alter this address or its
            // cached canonical text.
            if (bytes.Length == 4) return new NetworkAddress(AddressFamily.Ipv4, (byte[])bytes.Clone());
            if (bytes.Length == 16) return new NetworkAddress(AddressFamily.Ipv6, (byte[])bytes.Clone());
            throw new ArgumentException("An IP address is four or sixteen bytes.", "bytes");
        }

        /// <summary>The all-zero address of a family.</summary>
        public static NetworkAddress Unspecified(AddressFamily family)
        {
            if (family == AddressFamily.Ipv4)
            {
                return new NetworkAddress(AddressFamily.Ipv4, new byte[4]);
            }
            if (family == AddressFamily.Ipv6)
            {
                return new NetworkAddress(AddressFamily.Ipv6, new byte[16]);
            }
            throw new ArgumentException("An address needs a known family.", "family");
        }

        /// <summary>True when the two name the same address, whatever their original spelling.</summary>
        public bool Equals(NetworkAddress other)
        {
            if (other == null) return false;
            // Family is compared too, though the two families' canonical forms already differ in
            // shape.
            return _family == other._family && string.Equals(_canonical, other._canonical, StringComparison.Ordinal);
        }

        /// <summary>True when the other is the same address.</summary>
        public override bool Equals(object obj) { return Equals(obj as NetworkAddress); }

        /// <summary>The canonical form's hash, so addresses are usable as map keys.</summary>
        public override int GetHashCode() { return _canonical.GetHashCode(); }

        /// <summary>The canonical form.</summary>
        public override string ToString() { return _canonical; }

        private static string Format(AddressFamily family, byte[] bytes)
        {
            if (family == AddressFamily.Ipv4)
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}.{1}.{2}.{3}",
                    bytes[0], bytes[1], bytes[2], bytes[3]);
            }

            // Lower-case, fully open, no abbreviation, so two addresses compare equal without it.
            var text = new System.Text.StringBuilder(39);
            // Every group is written as four hex digits, so ::1 becomes
            // 0000:0000:0000:0000:0000:0000:0000:0001, 39 characters.
            for (var group = 0; group < 8; group++)
            {
                if (group > 0) text.Append(':');
                var value = (bytes[group * 2] << 8) | bytes[(group * 2) + 1];
                text.Append(value.ToString("x4", CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        private static bool TryParseIpv4(string text, out byte[] bytes)
        {
            bytes = null;
            // Split keeps empty pieces, so "1..2.3" gives an empty part that the length test
            // refuses.
            var parts = text.Split('.');
            if (parts.Length != 4)
            {
                return false;
            }

            var result = new byte[4];
            for (var i = 0; i < 4; i++)
            {
                var part = parts[i];
                // Three digits at most keeps the number below 1000 before the 255 check, so the
                // sum cannot overflow.
                if (part.Length == 0 || part.Length > 3)
                {
                    return false;
                }

                // A leading zero is an octal reading by some parsers and a decimal one by others,
                // so "010.0.0.1" names different addresses depending on what reads it. Refusing it
                // keeps one text to one meaning.
                if (part.Length > 1 && part[0] == '0')
                {
                    return false;
                }

                var number = 0;
                for (var j = 0; j < part.Length; j++)
                {
                    if (part[j] < '0' || part[j] > '9')
                    {
                        return false;
                    }
                    // Only ASCII digits get here, so subtracting '0' gives 0 to 9.
                    number = (number * 10) + (part[j] - '0');
                }

                if (number > 255)
                {
                    return false;
                }
                result[i] = (byte)number;
            }

            bytes = result;
            return true;
        }

        private static bool TryParseIpv6(string text, out byte[] bytes)
        {
            bytes = null;
            // 45 characters is the longest written IPv6 text, so anything longer is refused before
            // it is split.
            if (text.Length > 45)
            {
                return false;
            }

            var head = text;
            var tail = string.Empty;
            var doubleColon = text.IndexOf("::", StringComparison.Ordinal);
            if (doubleColon >= 0)
            {
                // Only one "::" is allowed, since two would leave the number of zero groups
                // unknown.
                if (text.IndexOf("::", doubleColon + 1, StringComparison.Ordinal) >= 0)
                {
                    return false;
                }
                head = text.Substring(0, doubleColon);
                // Either side of "::" may be empty, as in "::1" or "fe80::"; an empty side parses
                // to no groups.
                tail = text.Substring(doubleColon + 2);
            }

            var headGroups = new List<ushort>();
            var tailGroups = new List<ushort>();
            // A lone colon at either end leaves an empty group, which TryParseGroups refuses, so
            // ":1::2" fails.
            if (!TryParseGroups(head, headGroups) || !TryParseGroups(tail, tailGroups))
            {
                return false;
            }

            if (doubleColon < 0)
            {
                if (headGroups.Count != 8) return false;
            }
            else if (headGroups.Count + tailGroups.Count > 7)
            {
                return false;
            }

            var groups = new ushort[8];
            for (var i = 0; i < headGroups.Count; i++) groups[i] = headGroups[i];
            // Tail groups are placed against the right end and the gap between stays zero. For
            // "fe80::1" the head fills group 0 and the tail fills group 7.
            for (var i = 0; i < tailGroups.Count; i++) groups[8 - tailGroups.Count + i] = tailGroups[i];

            var result = new byte[16];
            for (var i = 0; i < 8; i++)
            {
                result[i * 2] = (byte)(groups[i] >> 8);
                result[(i * 2) + 1] = (byte)(groups[i] & 0xFF);
            }
            bytes = result;
            return true;
        }

        private static bool TryParseGroups(string text, List<ushort> groups)
        {
            if (text.Length == 0)
            {
                return true;
            }

            var parts = text.Split(':');
            foreach (var part in parts)
            {
                // Four hex digits at most keeps each group within sixteen bits before the cast to
                // ushort.
                if (part.Length == 0 || part.Length > 4)
                {
                    return false;
                }

                var value = 0;
                for (var i = 0; i < part.Length; i++)
                {
                    var digit = HexValue(part[i]);
                    if (digit < 0)
                    {
                        return false;
                    }
                    value = (value << 4) | digit;
                }
                groups.Add((ushort)value);
            }
            return true;
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }
}
