using System.Text;

namespace Brinoto.App.Presentation
{
    /// <summary>
    /// Makes text that came from a link, a subscription or the service safe to draw: no control
    /// characters, no direction overrides that could make a name read as something else, trimmed
    /// and, where a caller asks, capped in length.
    /// </summary>
    public static class DisplayText
    {
        /// <summary>The cleaned text, or null when nothing usable is left.</summary>
        public static string Sanitize(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            var builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsControl(c))
                {
                    // A line break or tab inside a name becomes a space; the rest is dropped.
                    if (c == '\n' || c == '\r' || c == '\t')
                    {
                        builder.Append(' ');
                    }
                    continue;
                }
                if (IsDirectionControl(c))
                {
                    continue;
                }
                builder.Append(c);
            }
            string text = builder.ToString().Trim();
            if (text.Length == 0)
            {
                return null;
            }
            if (maxLength > 0 && text.Length > maxLength)
            {
                int cut = maxLength - 1;
                // A surrogate pair is never split.
                if (cut > 0 && char.IsHighSurrogate(text[cut - 1]))
                {
                    cut--;
                }
                text = text.Substring(0, cut).TrimEnd() + "\u2026";
            }
            return text;
        }

        /// <summary>The cleaned text at its full length, or the fallback when nothing usable is left.</summary>
        public static string SanitizeOr(string value, string fallback)
        {
            return Sanitize(value, 0) ?? fallback;
        }

        private static bool IsDirectionControl(char c)
        {
            return c == '\u061C'                    // Arabic letter mark
                || c == '\u200E' || c == '\u200F'   // left-to-right and right-to-left marks
                || (c >= '\u202A' && c <= '\u202E') // embeddings and overrides
                || (c >= '\u2066' && c <= '\u2069') // isolates
                || c == '\uFEFF';                   // byte order mark
        }
    }
}
