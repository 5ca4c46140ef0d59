using System;
using System.Collections.Generic;
using Brinoto.Core.Errors;

namespace Brinoto.Core.Profiles.Parsing
{
    /// <summary>
    /// Immutable collection of shareable-link parsers.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The registry is built once and not modified afterwards. There is no global mutable state:
    /// callers construct it with the parser set they intend to support.
    /// </para>
    /// </remarks>
    public sealed class ProfileLinkParserRegistry
    {
        private readonly IDictionary<string, IProfileLinkParser> _parsers;

        public ProfileLinkParserRegistry(IEnumerable<IProfileLinkParser> parsers)
        {
            if (parsers == null)
            {
                throw new ArgumentNullException("parsers");
            }

            // Scheme lookup ignores case, matching the case-insensitive StartsWith checks in the
            // parsers.
            _parsers = new Dictionary<string, IProfileLinkParser>(StringComparer.OrdinalIgnoreCase);
            foreach (IProfileLinkParser parser in parsers)
            {
                // When two parsers share a scheme, the later one replaces the earlier one without
                // error.
                _parsers[parser.Scheme] = parser;
            }
        }

        /// <summary>The default parser set: VLESS, VMess, Shadowsocks and Trojan.</summary>
        public static ProfileLinkParserRegistry CreateDefault()
        {
            return new ProfileLinkParserRegistry(new IProfileLinkParser[]
            {
                new VlessLinkParser(),
                new VmessLinkParser(),
                new ShadowsocksLinkParser(),
                new TrojanLinkParser()
            });
        }

        /// <summary>Schemes this registry can parse.</summary>
        public System.Collections.Generic.ICollection<string> SupportedSchemes
        {
            // Returns the live key collection of the private dictionary.
            get { return _parsers.Keys; }
        }

        /// <summary>
        /// Parses a single shareable link by dispatching on its scheme prefix.
        /// </summary>
        /// <returns>A result. Never throws for malformed external input.</returns>
        public ProfileParseResult Parse(string? link, string profileId)
        {
            if (string.IsNullOrEmpty(link))
            {
                return ProfileParseResult.Failure(ErrorCode.MalformedLink, "The link is empty.");
            }

            // Surrounding whitespace is removed before the parser sees the link, so its own length
            // and control-character checks apply to the trimmed text.
            string trimmed = link.Trim();
            int separator = trimmed.IndexOf("://", StringComparison.Ordinal);
            // A separator at index 0 ("://host") means there is no scheme and is rejected like a
            // missing one.
            if (separator <= 0)
            {
                return ProfileParseResult.Failure(ErrorCode.MalformedLink, "The link has no scheme separator.");
            }

            string scheme = trimmed.Substring(0, separator);
            IProfileLinkParser parser;
            if (!_parsers.TryGetValue(scheme, out parser))
            {
                // The rejected scheme is attached as an error argument. Its length is bounded only
                // by the caller's input.
                return ProfileParseResult.Failure(
                    BrinotoError.WithArgument(
                        ErrorCode.UnsupportedScheme,
                        "No parser is registered for scheme: " + scheme,
                        "scheme",
                        scheme),
                    new System.Collections.Generic.List<ParseWarning>());
            }

            return parser.Parse(trimmed, profileId);
        }
    }
}
