using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Brinoto.Core.Errors;
using Brinoto.Core.Subscriptions;

namespace Brinoto.Core.Connection
{
    /// <summary>The endpoints a connection test may reach, and what the test validates the address against.</summary>
    /// <remarks>
    /// The profile's <c>testTarget</c> arrives as an integer, stored unchecked from a file a
    /// user can edit: <c>(TestTarget)7</c> from a hand-edited profile selects no case and,
    /// unguarded, no request, so the connection reports healthy after zero probes - Connected
    /// with IPv6 verification reading barely tested. The target is therefore resolved through a
    /// defined-values check, and an undefined one names the refusal.
    ///
    /// Stateless; safe to call from any thread.
    /// </remarks>
    public static class ConnectionTestTargets
    {
        /// <summary>Bounds the whole probe; a check that can hang the connection attempt defeats itself.</summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5.0);

        /// <summary>The address whose body carries the exit behind the connection.</summary>
        public static readonly Uri ExitTrace = new Uri("https://www.cloudflare.com/cdn-cgi/trace");

        /// <summary>The longest custom target accepted, in characters.</summary>
        public const int MaximumUrlLength = 2048;

        /// <summary>Resolves a profile's target to an address, or names the refusal.</summary>
        /// <remarks>
        /// A custom target is refused unless it is a valid, absolute HTTP or HTTPS URL with no
        /// userinfo, query or fragment, and not a local or forbidden literal host. Validation is
        /// structural - scheme, literal destination category and userinfo - never a live
        /// resolution, which is a DNS query by another name.
        /// </remarks>
        public static ErrorCode Resolve(int target, string customUrl, out Uri address)
        {
            address = null;

            // Enum.IsDefined refuses integers that are not declared members, for example 7, before
            // the switch can treat them as a case.
            if (!Enum.IsDefined(typeof(TestTarget), target))
            {
                // An undefined target is refused by name rather than falling through
                // to a default.
                return ErrorCode.ConnectionTestTargetRefused;
            }

            switch ((TestTarget)target)
            {
                case TestTarget.Google:
                    address = new Uri("https://www.google.com/generate_204");
                    return ErrorCode.None;
                case TestTarget.Cloudflare:
                    address = new Uri("https://cp.cloudflare.com/generate_204");
                    return ErrorCode.None;
                case TestTarget.Microsoft:
                    address = new Uri("http://www.msftconnecttest.com/connecttest.txt");
                    return ErrorCode.None;
                case TestTarget.Apple:
                    address = new Uri("http://captive.apple.com/hotspot-detect.html");
                    return ErrorCode.None;
                case TestTarget.GitHub:
                    address = new Uri("https://github.com/");
                    return ErrorCode.None;
                case TestTarget.Telegram:
                    address = new Uri("https://telegram.org/");
                    return ErrorCode.None;
                // Only Custom reaches here after the IsDefined check, so this branch is where
                // custom validation happens.
                default:
                    return ValidateCustom(customUrl, out address);
            }
        }

        /// <summary>
        /// Validates a custom target without resolving it.
        /// </summary>
        public static ErrorCode ValidateCustom(string text, out Uri address)
        {
            address = null;

            // Null, empty and whitespace-only input are all refused with the same code.
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0)
            {
                return ErrorCode.ConnectionTestTargetRefused;
            }

            string trimmed = text.Trim();
            // The limit is applied to the trimmed text, so surrounding whitespace does not count
            // toward the 2048 characters.
            if (trimmed.Length > MaximumUrlLength)
            {
                return ErrorCode.ConnectionTestTargetRefused;
            }

            Uri candidate;
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out candidate))
            {
                return ErrorCode.ConnectionTestTargetRefused;
            }

            // Only ordinary web schemes.
            if (!string.Equals(candidate.Scheme, "https", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(candidate.Scheme, "http", StringComparison.OrdinalIgnoreCase))
            {
                return ErrorCode.ConnectionTestTargetRefused;
            }

            // Credentials, query strings and fragments are not something a connection test
            // has any business carrying.
            if (!string.IsNullOrEmpty(candidate.UserInfo))
            {
                return ErrorCode.ConnectionTestTargetRefused;
            }

            // The raw text is checked as well as the parsed parts, so a '?' or '#' is refused even
            // when the parsed Query or Fragment come out empty.
            if (!string.IsNullOrEmpty(candidate.Query)
                || !string.IsNullOrEmpty(candidate.Fragment)
                || trimmed.IndexOf('?') >= 0
                || trimmed.IndexOf('#') >= 0)
            {
                return ErrorCode.ConnectionTestTargetRefused;
            }

            if (string.IsNullOrEmpty(candidate.DnsSafeHost))
            {
                return ErrorCode.ConnectionTestTargetRefused;
            }

            // DnsSafeHost is used so bracketed IPv6 literals are compared without their brackets;
            // the comparison stays structural and performs no lookup.
            if (string.Equals(candidate.DnsSafeHost, "localhost", StringComparison.OrdinalIgnoreCase)
                || SubscriptionDestinationPolicy.IsForbiddenLiteral(candidate.DnsSafeHost))
            {
                return ErrorCode.ConnectionTestTargetRefused;
            }

            address = candidate;
            return ErrorCode.None;
        }

        /// <summary>
        /// Reads a cdn-cgi/trace body into an exit address and a country code, either of which
        /// may be null when the body did not carry it.
        /// </summary>
        public static void ParseTrace(string body, out string exitAddress, out string exitCountry)
        {
            exitAddress = null;
            exitCountry = null;
            if (string.IsNullOrEmpty(body))
            {
                return;
            }

            // Lines are split on '\n' and each is trimmed, so bodies with "\r\n" endings parse the
            // same.
            string[] lines = body.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("ip=", StringComparison.Ordinal))
                {
                    IPAddress parsed;
                    // The address is re-rendered from the parsed value, so the stored text is the
                    // normalised form rather than the body's own; an unparseable value leaves it
                    // null.
                    if (IPAddress.TryParse(line.Substring(3), out parsed))
                    {
                        exitAddress = parsed.ToString();
                    }
                }
                else if (line.StartsWith("loc=", StringComparison.Ordinal))
                {
                    string value = line.Substring(4);
                    // A value that is not exactly two letters A to Z leaves the country null, for
                    // example "us" or "USA".
                    if (IsCountryCode(value))
                    {
                        exitCountry = value;
                    }
                }
            }
        }

        // Letters A-Z only: char.IsUpper alone would accept upper-case letters of other scripts.
        private static bool IsCountryCode(string value)
        {
            // char.IsUpper together with the <= 'Z' bound admits only 'A' to 'Z', because every
            // upper-case letter below 'Z' is in that range.
            return value.Length == 2
                   && char.IsUpper(value[0])
                   && char.IsUpper(value[1])
                   && value[0] <= 'Z'
                   && value[1] <= 'Z';
        }
    }
}
