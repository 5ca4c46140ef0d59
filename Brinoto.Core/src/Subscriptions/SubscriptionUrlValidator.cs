using System;
using Brinoto.Core.Errors;

namespace Brinoto.Core.Subscriptions
{
    /// <summary>
    /// The rules a subscription address must meet before anything is fetched from it: an absolute
    /// HTTPS address, with a host that is not a local or private literal.
    /// </summary>
    /// <remarks>
    /// Applied to the address the user gives and to every redirect target. Whether a host name
    /// resolves to a private address is checked by the fetcher, at the time of the fetch.
    /// </remarks>
    public static class SubscriptionUrlValidator
    {
        /// <returns><c>null</c> when the address is acceptable; otherwise why not.</returns>
        public static BrinotoError Validate(string url, out Uri uri)
        {
            uri = null;

            string trimmed = (url ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return new BrinotoError(ErrorCode.SubscriptionInvalid, "The subscription address is empty.");
            }

            Uri candidate;
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out candidate))
            {
                return new BrinotoError(ErrorCode.SubscriptionInvalid, "The subscription address is not an absolute address.");
            }

            if (!string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return new BrinotoError(ErrorCode.SubscriptionNotHttps, "The subscription address does not use HTTPS.");
            }

            if (string.IsNullOrEmpty(candidate.DnsSafeHost))
            {
                return new BrinotoError(ErrorCode.SubscriptionInvalid, "The subscription address names no host.");
            }

            if (SubscriptionDestinationPolicy.IsForbiddenLiteral(candidate.DnsSafeHost))
            {
                return new BrinotoError(ErrorCode.SubscriptionUnsafeDestination, "The subscription address points at a private or local destination.");
            }

            uri = candidate;
            return null;
        }
    }
}
