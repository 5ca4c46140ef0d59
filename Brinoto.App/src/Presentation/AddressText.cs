using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Brinoto.App.Presentation
{
    /// <summary>
    /// How a piece of text reads as an address the way the engine will read it.
    /// </summary>
    public enum AddressVerdict
    {
        /// <summary>Nothing there.</summary>
        Empty,

        /// <summary>Not an address at all.</summary>
        Malformed,

        /// <summary>Parses, but the engine rejects it: loopback, link-local, multicast,
        /// all-zero, or the IPv6 equivalents.</summary>
        Unusable,

        /// <summary>What the running engine relays to.</summary>
        Acceptable,
    }

    /// <summary>
    /// Judges typed addresses the way the engine does: it parses the text strictly and then
    /// rejects the addresses the engine will not relay to.
    /// </summary>
    /// <remarks>
    /// Loopback is <c>127.0.0.0/8</c> and <c>::1</c>, link-local is <c>169.254/16</c> and
    /// <c>fe80::/10</c> (so <c>fd00::</c> is acceptable), multicast is <c>&gt;= 224.0.0.0</c>
    /// and <c>ff00::/8</c>, and "all zero" is <c>0.0.0.0</c> / <c>::</c>.
    /// </remarks>
    public static class AddressText
    {
        /// <summary>
        /// Returns Empty for null or whitespace, Malformed when the trimmed text does not parse,
        /// and otherwise Unusable or Acceptable by the address's range.
        /// </summary>
        public static AddressVerdict Judge(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return AddressVerdict.Empty;
            }

            // Leading and trailing spaces are dropped here, but spaces inside an octet still make
            // the text malformed.
            IPAddress address = Parse(text.Trim());
            if (address == null)
            {
                return AddressVerdict.Malformed;
            }

            return IsUsable(address) ? AddressVerdict.Acceptable : AddressVerdict.Unusable;
        }

        public static bool IsAcceptable(string text)
        {
            return Judge(text) == AddressVerdict.Acceptable;
        }

        /// <summary>
        /// Whether two boxes hold the same address. <c>fd00::1</c> and <c>FD00:0:0:0:0:0:0:1</c>
        /// are one address but two strings, so the parsed addresses are compared.
        /// </summary>
        public static bool SameAddress(string left, string right)
        {
            // A null side parses to null, so SameAddress is false whenever either box is null or
            // unparsable.
            IPAddress a = left == null ? null : Parse(left.Trim());
            IPAddress b = right == null ? null : Parse(right.Trim());

            // Text that does not parse equals nothing, itself included.
            return a != null && b != null && a.Equals(b);
        }

        private static IPAddress Parse(string text)
        {
            if (text.IndexOf(':') >= 0)
            {
                // Text with a colon is read as IPv6 only.
                return IPAddress.TryParse(text, out IPAddress address)
                    && address.AddressFamily == AddressFamily.InterNetworkV6
                    ? address : null;
            }

            // Byte by byte, because `IPAddress.TryParse` also accepts shortened and
            // non-decimal forms, and `int.Parse` alone takes `+5` and ` 7`. Only exactly four
            // decimals in 0..255 are an address here.
            string[] octets = text.Split('.');
            if (octets.Length != 4)
            {
                return null;
            }

            var bytes = new byte[4];
            for (var i = 0; i < 4; i++)
            {
                string octet = octets[i];
                // One to three characters per octet; leading zeros are allowed, so "010" reads as
                // decimal ten.
                if (octet.Length == 0 || octet.Length > 3)
                {
                    return null;
                }

                for (var j = 0; j < octet.Length; j++)
                {
                    if (octet[j] < '0' || octet[j] > '9')
                    {
                        return null;
                    }
                }

                // Safe to parse here: the loop above has proved one to three ASCII digits, so the
                // value is 0..999.
                int value = int.Parse(octet, CultureInfo.InvariantCulture);
                // Three digits can reach 999, hence the range check; "256" is malformed, not
                // Unusable.
                if (value > 255)
                {
                    return null;
                }

                bytes[i] = (byte)value;
            }

            return new IPAddress(bytes);
        }

        private static bool IsUsable(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();

            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                if (bytes[0] == 127) { return false; }                              // IsLoopback
                if (bytes[0] == 169 && bytes[1] == 254) { return false; }           // IsLinkLocal
                // 224 and above covers multicast and also the 240/4 block including
                // 255.255.255.255.
                if (bytes[0] >= 224) { return false; }                              // multicast
                return !IsAllZero(bytes);                                           // 0.0.0.0
            }

            if (bytes[0] == 255) { return false; }                                  // ff00::/8

            // 0xC0 keeps the top two bits of the second byte; 0x80 there means fe80 through febf,
            // so fec0:: passes.
            if (bytes[0] == 254 && (bytes[1] & 0xC0) == 0x80) { return false; }     // fe80::/10

            var loopback = true;
            // Only the first fifteen bytes are checked; ::1 is fifteen zeros followed by a one.
            for (var i = 0; i < 15; i++)
            {
                if (bytes[i] != 0)
                {
                    loopback = false;
                    break;
                }
            }

            if (loopback && bytes[15] == 1) { return false; }                       // ::1

            return !IsAllZero(bytes);                                               // ::
        }

        private static bool IsAllZero(byte[] bytes)
        {
            for (var i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] != 0) { return false; }
            }

            return true;
        }
    }
}
