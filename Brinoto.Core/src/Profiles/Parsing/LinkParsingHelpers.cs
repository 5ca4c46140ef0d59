using System;
using System.Collections.Generic;
using System.Text;

namespace Brinoto.Core.Profiles.Parsing
{
    /// <summary>
    /// Input reception helpers shared by the link parsers and the paste scanner.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The clipboard is treated as UNTRUSTED input until these rules accept it. Every helper here is
    /// bounded: a pasted blob carries at most <see cref="PastedText.MaximumLength"/> characters, a
    /// single decoded value at most <see cref="MaximumBase64PayloadLength"/>. Nothing retries:
    /// base64 decoding in particular is attempted once per value and never inside a loop.
    /// </para>
    /// <para>
    /// None of this logs. Callers must keep the pasted value, the extracted tokens and any decoded
    /// payload out of logs, status messages and telemetry: they are full of credentials.
    /// </para>
    /// </remarks>
    internal static class LinkParsingHelpers
    {
        /// <summary>
        /// Upper bound, in characters of encoded input, for any single base64 value decoded here.
        /// </summary>
        internal const int MaximumBase64PayloadLength = 65536;

        /// <summary>Decodes a base64 string, with or without URL-safe alphabet and padding.</summary>
        internal static bool TryDecodeBase64(string? value, out string decoded)
        {
            // Uses the default bound; a caller decoding a whole paste passes
            // PastedText.MaximumLength instead.
            return TryDecodeBase64(value, MaximumBase64PayloadLength, out decoded);
        }

        /// <summary>Decodes a base64 string no longer than <paramref name="maximumLength"/> characters.</summary>
        internal static bool TryDecodeBase64(string? value, int maximumLength, out string decoded)
        {
            decoded = string.Empty;

            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            // Length is checked before any whitespace is stripped, so padding a value with blanks
            // cannot push more than the bound through.
            if (value!.Length > maximumLength)
            {
                return false;
            }

            // Room for up to three padding characters appended below.
            StringBuilder builder = new StringBuilder(value.Length + 3);
            for (int i = 0; i < value.Length; i++)
            {
                char character = value[i];
                switch (character)
                {
                    // Line breaks, tabs and spaces that wrapped text inserts are dropped rather
                    // than rejected.
                    case '\r':
                    case '\n':
                    case '\t':
                    case ' ':
                        break;
                    // The URL-safe alphabet is mapped back to the standard one so
                    // Convert.FromBase64String accepts both forms.
                    case '-':
                        builder.Append('+');
                        break;
                    case '_':
                        builder.Append('/');
                        break;
                    default:
                        builder.Append(character);
                        break;
                }
            }

            // A remainder of 1 can never be valid base64 because one character holds only six
            // bits. Remainders 2 and 3 are missing padding: "YWJj" decodes as is, while "YWI"
            // becomes "YWI=".
            int remainder = builder.Length % 4;
            if (remainder == 1)
            {
                return false;
            }

            if (remainder != 0)
            {
                builder.Append('=', 4 - remainder);
            }

            try
            {
                // A malformed payload surfaces as FormatException and is reported as false instead
                // of thrown.
                byte[] bytes = Convert.FromBase64String(builder.ToString());
                // Encoding.UTF8 replaces invalid byte sequences rather than throwing, so binary
                // payloads still decode to text here.
                decoded = Encoding.UTF8.GetString(bytes);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
        }

        /// <summary>
        /// Parses <c>key=value&amp;key=value</c> without throwing on malformed escapes.
        /// First occurrence of a key wins, so a hostile link cannot override an earlier setting.
        /// </summary>
        internal static IDictionary<string, string> ParseQuery(string? query)
        {
            // Keys match case-insensitively, so "SNI" and "sni" count as the same parameter and
            // the first one still wins.
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(query))
            {
                return result;
            }

            // A leading '?' is tolerated. Empty pairs from "&&" or a trailing '&' are skipped
            // below.
            string[] pairs = query!.TrimStart('?').Split('&');
            foreach (string pair in pairs)
            {
                if (pair.Length == 0)
                {
                    continue;
                }

                int separator = pair.IndexOf('=');
                string key;
                string value;
                if (separator < 0)
                {
                    // A bare key such as "insecure" is kept with an empty value.
                    key = pair;
                    value = string.Empty;
                }
                else
                {
                    key = pair.Substring(0, separator);
                    value = pair.Substring(separator + 1);
                }

                // Key and value are unescaped only after splitting, so an encoded "%3D" or "%26"
                // cannot create extra pairs.
                key = SafeUnescape(key);
                value = SafeUnescape(value);

                // Pairs whose key unescapes to empty are dropped.
                if (key.Length > 0 && !result.ContainsKey(key))
                {
                    result[key] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Unescapes form-encoded text. A malformed escape returns the input unchanged and never
        /// throws.
        /// </summary>
        internal static string SafeUnescape(string value)
        {
            // Values with no escapes are returned as they are, so common values are not copied.
            if (value.IndexOf('%') < 0 && value.IndexOf('+') < 0)
            {
                return value;
            }

            try
            {
                // '+' is rewritten to an encoded space first, because UnescapeDataString leaves
                // '+' alone.
                return Uri.UnescapeDataString(value.Replace("+", "%20"));
            }
            catch (UriFormatException)
            {
                return value;
            }
        }

        /// <summary>
        /// Only "1", "true" and "yes" count as true. Any other value, including "on", reads as
        /// false.
        /// </summary>
        internal static bool IsTruthy(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            return string.Equals(value, "1", StringComparison.Ordinal)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits a link body from the <c>#fragment</c> suffix. The fragment is returned unescaped
        /// and must be sanitized through <see cref="InputGuard.SanitizeDisplayName"/> before use.
        /// </summary>
        internal static void SplitFragment(string link, out string body, out string? fragment)
        {
            // The first '#' ends the body, so the fragment may itself contain '#'.
            int index = link.IndexOf('#');
            if (index < 0)
            {
                body = link;
                fragment = null;
                return;
            }

            body = link.Substring(0, index);
            // The fragment is unescaped but not sanitized; that remains the caller's duty.
            fragment = SafeUnescape(link.Substring(index + 1));
        }
    }
}
