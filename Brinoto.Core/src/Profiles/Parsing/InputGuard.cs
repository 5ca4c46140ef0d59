using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Brinoto.Core.Profiles.Parsing
{
    /// <summary>
    /// Checks applied to untrusted text before any of it becomes part of a profile: the clipboard,
    /// a subscription body, or a field an edit request carries.
    /// </summary>
    /// <remarks>
    /// Every check is bounded and never throws on malformed input.
    /// </remarks>
    public static class InputGuard
    {
        /// <summary>Longest display name kept, in characters.</summary>
        private const int MaximumDisplayNameLength = 128;

        /// <summary>Longest host name, in characters (RFC 1035).</summary>
        private const int MaximumHostLength = 253;

        /// <summary>
        /// True when the text holds a C0 or C1 control character or an invisible bidirectional
        /// control, any of which can hide or reorder what the user sees.
        /// </summary>
        public static bool ContainsControlCharacters(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            foreach (char character in value)
            {
                if (IsForbidden(character))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True for a non-empty value of at most <paramref name="maximumLength"/> characters with
        /// no control characters.
        /// </summary>
        public static bool IsAcceptableField(string value, int maximumLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length > maximumLength)
            {
                return false;
            }

            return !ContainsControlCharacters(value);
        }

        /// <summary>
        /// True for a DNS host name, an IPv4 address in dotted-quad form, or a bare IPv6 address
        /// (without brackets or a zone).
        /// </summary>
        public static bool IsValidHost(string host)
        {
            if (string.IsNullOrEmpty(host) || host.Length > MaximumHostLength)
            {
                return false;
            }

            if (host.IndexOf(':') >= 0)
            {
                // Only an IPv6 literal has colons. A zone ("%eth0") names a local interface and is
                // refused, as are brackets left in place.
                IPAddress address;
                return host.IndexOf('%') < 0
                    && IPAddress.TryParse(host, out address)
                    && address.AddressFamily == AddressFamily.InterNetworkV6;
            }

            if (IsDottedQuad(host))
            {
                return true;
            }

            return IsHostName(host);
        }

        /// <summary>Reads a port: decimal digits only, from 1 to 65535.</summary>
        public static bool TryParsePort(string text, out int port)
        {
            port = 0;
            // Five digits at most, so the value cannot overflow; leading zeros are accepted
            // within that length.
            if (string.IsNullOrEmpty(text) || text.Length > 5)
            {
                return false;
            }

            int value = 0;
            foreach (char character in text)
            {
                if (character < '0' || character > '9')
                {
                    return false;
                }

                value = (value * 10) + (character - '0');
            }

            if (value < 1 || value > 65535)
            {
                return false;
            }

            port = value;
            return true;
        }

        /// <summary>
        /// Makes a name safe to show: control characters removed, runs of white space collapsed
        /// to one space, the ends trimmed and the length capped.
        /// </summary>
        /// <returns>The clean name, or <c>null</c> when nothing is left (or the input was null).</returns>
        public static string SanitizeDisplayName(string value)
        {
            if (value == null)
            {
                return null;
            }

            StringBuilder builder = new StringBuilder(Math.Min(value.Length, MaximumDisplayNameLength));
            bool pendingSpace = false;
            foreach (char character in value)
            {
                if (IsForbidden(character) || IsInvisible(character))
                {
                    continue;
                }

                if (char.IsWhiteSpace(character))
                {
                    pendingSpace = builder.Length > 0;
                    continue;
                }

                if (pendingSpace)
                {
                    builder.Append(' ');
                    pendingSpace = false;
                }

                builder.Append(character);
                if (builder.Length >= MaximumDisplayNameLength)
                {
                    break;
                }
            }

            // The cap can split a surrogate pair; the orphaned high half is dropped.
            if (builder.Length > 0 && char.IsHighSurrogate(builder[builder.Length - 1]))
            {
                builder.Length--;
            }

            return builder.Length == 0 ? null : builder.ToString();
        }

        private static bool IsForbidden(char character)
        {
            if (char.IsControl(character))
            {
                return true;
            }

            switch (character)
            {
                // left-to-right and right-to-left marks, embeddings, overrides and isolates
                case '\u200E':
                case '\u200F':
                case '\u202A':
                case '\u202B':
                case '\u202C':
                case '\u202D':
                case '\u202E':
                case '\u2066':
                case '\u2067':
                case '\u2068':
                case '\u2069':
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Zero-width characters, dropped from names but harmless inside a link.</summary>
        private static bool IsInvisible(char character)
        {
            return character == '\u200B' || character == '\u200C' || character == '\u200D'
                || character == '\u2060' || character == '\uFEFF';
        }

        private static bool IsDottedQuad(string host)
        {
            string[] parts = host.Split('.');
            if (parts.Length != 4)
            {
                return false;
            }

            foreach (string part in parts)
            {
                if (part.Length == 0 || part.Length > 3)
                {
                    return false;
                }

                foreach (char character in part)
                {
                    if (character < '0' || character > '9')
                    {
                        return false;
                    }
                }

                if (int.Parse(part, NumberStyles.None, CultureInfo.InvariantCulture) > 255)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Labels of letters, digits, hyphens and underscores, 1 to 63 characters, not starting or
        /// ending with a hyphen. One trailing dot is allowed. A name of digits and dots only is
        /// not a host name: it is a malformed address.
        /// </summary>
        private static bool IsHostName(string host)
        {
            string name = host.EndsWith(".", StringComparison.Ordinal) ? host.Substring(0, host.Length - 1) : host;
            if (name.Length == 0)
            {
                return false;
            }

            bool anyLetter = false;
            foreach (string label in name.Split('.'))
            {
                if (label.Length == 0 || label.Length > 63 || label[0] == '-' || label[label.Length - 1] == '-')
                {
                    return false;
                }

                foreach (char character in label)
                {
                    bool letter = (character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z');
                    bool digit = character >= '0' && character <= '9';
                    if (!letter && !digit && character != '-' && character != '_')
                    {
                        return false;
                    }

                    anyLetter |= letter || character == '-' || character == '_';
                }
            }

            return anyLetter;
        }
    }
}
