using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Brinoto.Core.Profiles.Parsing
{
    /// <summary>
    /// One configuration link or subscription address recognised inside pasted text.
    /// </summary>
    public sealed class PastedItem
    {
        public PastedItem(PastedItemKind kind, string text, string scheme)
        {
            Kind = kind;
            Text = text;
            Scheme = scheme;
        }

        public PastedItemKind Kind { get; private set; }

        /// <summary>The exact textual form as written.</summary>
        public string Text { get; private set; }

        /// <summary>Lower-cased scheme (<c>vless</c>, <c>vmess</c>, <c>ss</c>, <c>trojan</c>, <c>https</c> or <c>http</c>).</summary>
        public string Scheme { get; private set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} ({1})", Kind, Scheme);
        }
    }

    /// <summary>
    /// Finds every recognised configuration link and subscription address inside pasted text.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Surrounding text, blank lines and decorative rows are ignored. Duplicate links - exact
    /// duplicates after trimming - are reported once, so pasting the same block twice does not
    /// create two profiles. The returned order is the order of first appearance.
    /// </para>
    /// <para>
    /// No decisions are taken here: this class does not consult settings, never imports anything
    /// and never logs. It is bounded: at most <see cref="MaximumLength"/> characters are considered
    /// and at most <see cref="MaximumItems"/> items are returned, so a hostile clipboard cannot
    /// produce unbounded work or memory use.
    /// </para>
    /// </remarks>
    public static class PastedText
    {
        /// <summary>Longest pasted text that is examined at all.</summary>
        public const int MaximumLength = 1048576;

        /// <summary>Most items returned for a single paste.</summary>
        public const int MaximumItems = 512;

        /// <summary>Configuration scheme prefixes, lower case.</summary>
        public static readonly string[] ConfigurationSchemes = new string[] { "vless", "vmess", "ss", "trojan" };

        /// <summary>Subscription scheme prefixes, lower case.</summary>
        public static readonly string[] SubscriptionSchemes = new string[] { "https", "http" };

        /// <summary>Cleans the text: bounds it, removes zero-width tricks and unifies line breaks and spaces.</summary>
        public static string Normalize(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Text beyond the limit is cut off rather than rejected, so a link straddling the cut
            // is found truncated or not at all.
            string bounded = text!.Length > MaximumLength ? text.Substring(0, MaximumLength) : text;

            StringBuilder builder = new StringBuilder(bounded.Length);
            foreach (char character in bounded)
            {
                switch (character)
                {
                    // zero-width and bidirectional control characters: invisible, used to disguise intent
                    case '\u200B':
                    case '\u200C':
                    case '\u200D':
                    case '\u200E':
                    case '\u200F':
                    case '\u202A':
                    case '\u202B':
                    case '\u202C':
                    case '\u202D':
                    case '\u202E':
                    case '\u2060':
                    case '\uFEFF':
                        continue;
                    // A CRLF becomes "\n\n" at this point, which is why blank-line runs are
                    // collapsed afterwards.
                    case '\r':
                        builder.Append('\n');
                        continue;
                    case '\t':
                    // A no-break space becomes an ordinary space so that EndOfToken treats it as a
                    // link boundary.
                    case '\u00A0':
                        builder.Append(' ');
                        continue;
                    default:
                        builder.Append(character);
                        continue;
                }
            }

            // A single Replace pass shortens each run of three newlines but can leave longer runs.
            // Token splitting does not depend on it.
            return builder.ToString().Replace("\n\n\n", "\n\n").Trim();
        }

        /// <summary>Finds every link and subscription address in <paramref name="text"/>, in document order.</summary>
        public static IList<PastedItem> Scan(string? text)
        {
            List<PastedItem> items = new List<PastedItem>();
            string body = Normalize(text);
            if (body.Length == 0)
            {
                return items;
            }

            // A single opaque base64 blob (a subscription body) is decoded once so that the embedded
            // links are found too. Decoding is attempted exactly once and never in a loop.
            if (body.IndexOf("://", StringComparison.Ordinal) < 0
                && LinkParsingHelpers.TryDecodeBase64(body, MaximumLength, out string? decoded)
                && decoded!.IndexOf("://", StringComparison.Ordinal) >= 0)
            {
                body = Normalize(decoded);
            }

            // Duplicates are compared ordinally after punctuation trimming, so links differing
            // only in letter case are both kept.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            int position = 0;
            // Stops after MaximumItems, and the position only moves forward, so the scan is linear
            // in the text length.
            while (position < body.Length && items.Count < MaximumItems)
            {
                int marker = body.IndexOf("://", position, StringComparison.Ordinal);
                if (marker < 0)
                {
                    break;
                }

                int schemeStart = StartOfScheme(body, marker);
                string scheme = body.Substring(schemeStart, marker - schemeStart).ToLowerInvariant();

                PastedItemKind kind;
                // An unrecognised scheme skips only its own "://", so a link nested inside it can
                // still be found.
                if (!Classify(scheme, out kind))
                {
                    position = marker + 3;
                    continue;
                }

                int tokenEnd = EndOfToken(body, marker + 3);
                string token = body.Substring(schemeStart, tokenEnd - schemeStart);
                token = TrimTrailingPunctuation(token);

                // Rejects a scheme followed by nothing but "://" and duplicates. The position
                // still moves past the rejected token.
                if (token.Length > scheme.Length + 3 && seen.Add(token))
                {
                    items.Add(new PastedItem(kind, token, scheme));
                }

                // Scanning resumes after the token, so a "://" inside an accepted link is never
                // reported separately.
                position = tokenEnd;
            }

            return items;
        }

        /// <summary>True when the text carries no recognisable configuration at all.</summary>
        public static bool IsEmpty(string? text)
        {
            // Runs a full scan, so it costs as much as Scan itself.
            return Scan(text).Count == 0;
        }

        private static bool Classify(string scheme, out PastedItemKind kind)
        {
            foreach (string configuration in ConfigurationSchemes)
            {
                if (string.Equals(scheme, configuration, StringComparison.Ordinal))
                {
                    kind = PastedItemKind.Configuration;
                    return true;
                }
            }

            foreach (string subscription in SubscriptionSchemes)
            {
                if (string.Equals(scheme, subscription, StringComparison.Ordinal))
                {
                    kind = PastedItemKind.SubscriptionCandidate;
                    return true;
                }
            }

            // The value written to kind is meaningless when false is returned.
            kind = PastedItemKind.Configuration;
            return false;
        }

        private static int StartOfScheme(string text, int marker)
        {
            int start = marker;
            // Scheme characters follow the URI rules: letters, digits, '+', '-' and '.'.
            while (start > 0)
            {
                char character = text[start - 1];
                bool isSchemeCharacter = (character >= 'a' && character <= 'z')
                    || (character >= 'A' && character <= 'Z')
                    || (character >= '0' && character <= '9')
                    || character == '+' || character == '-' || character == '.';
                if (!isSchemeCharacter)
                {
                    break;
                }

                start--;
            }

            return start;
        }

        /// <summary>A link ends at whitespace or at a delimiter that cannot occur inside one.</summary>
        private static int EndOfToken(string text, int from)
        {
            int end = from;
            while (end < text.Length)
            {
                char character = text[end];
                // Quotes, angle brackets, backticks, pipes and backslashes end a link, so markdown
                // and quoted text do not merge into it.
                if (char.IsWhiteSpace(character)
                    || character == '\"' || character == '\'' || character == '<' || character == '>'
                    || character == '`' || character == '|' || character == '\\')
                {
                    break;
                }

                end++;
            }

            return end;
        }

        /// <summary>
        /// Removes sentence punctuation a surrounding paragraph may have attached to the link.
        /// A closing parenthesis or bracket is trimmed only when the token holds no opening one, so a
        /// legitimate fragment such as <c>...#node(1)</c> survives.
        /// </summary>
        private static string TrimTrailingPunctuation(string token)
        {
            int length = token.Length;
            while (length > 0)
            {
                char character = token[length - 1];
                // The Arabic comma, semicolon, question mark and full stop are trimmed like their
                // Latin counterparts.
                if (character == '.' || character == ',' || character == ';' || character == '!'
                    || character == '?' || character == '\u060C' || character == '\u061B'
                    || character == '\u061F' || character == '\u06D4')
                {
                    length--;
                    continue;
                }

                // The test looks at the whole token, not the trimmed part, so one '(' anywhere
                // protects every trailing ')'.
                if (character == ')' && token.IndexOf('(') < 0)
                {
                    length--;
                    continue;
                }

                if (character == ']' && token.IndexOf('[') < 0)
                {
                    length--;
                    continue;
                }

                break;
            }

            return token.Substring(0, length);
        }
    }
}
