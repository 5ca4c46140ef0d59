using System;
using System.Globalization;

namespace Brinoto.Core.Network
{
    /// <summary>
    /// The identity a change touches a network interface by.
    /// </summary>
    /// <remarks>
    /// Two identifiers: the locally unique identifier Windows gives a network interface, which is
    /// required, and the adapter's registry GUID, which is optional. Only the locally unique
    /// identifier takes part in the canonical form and in equality.
    /// </remarks>
    public sealed class NetworkInterfaceId : IEquatable<NetworkInterfaceId>
    {
        private readonly ulong _luid;
        private readonly string _guid;
        private readonly string _canonical;

        public NetworkInterfaceId(ulong luid, string guid)
        {
            // Zero is refused here and in TryParse, so a built identity always names a non-zero
            // LUID.
            if (luid == 0)
            {
                throw new ArgumentException("An interface identity needs a non-zero locally unique identifier.", "luid");
            }
            if (guid != null && !IsAcceptableGuid(guid))
            {
                throw new ArgumentException("An adapter GUID must be in braced registry form.", "guid");
            }

            _luid = luid;
            // Null becomes the empty string, so HasGuid and Guid never have to handle null.
            _guid = guid ?? string.Empty;
            // Sixteen lower-case hex digits, zero-padded: LUID 1 becomes "luid=0000000000000001",
            // so every LUID has exactly one text.
            _canonical = "luid=" + luid.ToString("x16", CultureInfo.InvariantCulture);
        }

        public ulong Luid { get { return _luid; } }

        /// <summary>The adapter's registry GUID, or the empty string when none was given.</summary>
        public string Guid { get { return _guid; } }

        public bool HasGuid { get { return _guid.Length > 0; } }

        /// <summary>The identity written one way, so two writings of it compare equal.</summary>
        public string Canonical { get { return _canonical; } }

        /// <summary>
        /// Reads the form <see cref="Canonical" /> writes. The GUID is not carried by that form.
        /// </summary>
        public static bool TryParse(string text, out NetworkInterfaceId id)
        {
            id = null;
            if (string.IsNullOrEmpty(text) || !text.StartsWith("luid=", StringComparison.Ordinal))
            {
                return false;
            }

            var hex = text.Substring(5);
            // Exactly sixteen digits is required, the width Canonical writes, so a shorter or
            // padded text is refused.
            if (hex.Length != 16)
            {
                return false;
            }

            ulong luid;
            // HexNumber also accepts surrounding white space, but the length test above leaves no
            // room for it.
            if (!ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out luid))
            {
                return false;
            }
            if (luid == 0)
            {
                return false;
            }

            id = new NetworkInterfaceId(luid, null);
            return true;
        }

        /// <summary>True when two identities name the same interface. The GUID does not take part.</summary>
        public bool Equals(NetworkInterfaceId other)
        {
            if (other == null) return false;
            // Two identities with the same LUID are equal even when only one carries a GUID,
            // matching the hash below.
            return _luid == other._luid;
        }

        public override bool Equals(object obj) { return Equals(obj as NetworkInterfaceId); }

        public override int GetHashCode() { return _luid.GetHashCode(); }

        public override string ToString() { return _canonical; }

        /// <summary>The GUID form: a brace-delimited, 36-character hyphenated GUID.</summary>
        private static bool IsAcceptableGuid(string guid)
        {
            // Indexes 0 and 37 are the braces; hyphens sit at 9, 14, 19 and 24, hex digits
            // everywhere else.
            if (guid.Length != 38 || guid[0] != '{' || guid[37] != '}') return false;
            for (var i = 1; i < 37; i++)
            {
                var c = guid[i];
                if (i == 9 || i == 14 || i == 19 || i == 24)
                {
                    if (c != '-') return false;
                    continue;
                }
                var hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return false;
            }
            return true;
        }
    }

}
