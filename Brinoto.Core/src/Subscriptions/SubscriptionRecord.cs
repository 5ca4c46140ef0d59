using System;
using System.Globalization;
using Brinoto.Core.Errors;
using Brinoto.Core.Secrets;

namespace Brinoto.Core.Subscriptions
{
    /// <summary>
    /// One subscription: its address, kept as a <see cref="Secret"/>, and what its last refresh
    /// found.
    /// </summary>
    /// <remarks>
    /// A subscription address usually carries an access token in its path or query, so it is
    /// never logged or shown. <see cref="MaskedAddress"/> is the only form that goes into logs and
    /// names.
    /// </remarks>
    public sealed class SubscriptionRecord
    {
        public SubscriptionRecord(string id, Secret address)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("A subscription id is required.", "id");
            }

            Id = id;
            Address = address ?? Secret.Empty;
            MaskedAddress = Mask(Address.Reveal());
        }

        public string Id { get; private set; }

        /// <summary>The full address, token included.</summary>
        public Secret Address { get; private set; }

        /// <summary>The scheme, host and port only, for example <c>https://example.com/…</c>.</summary>
        public string MaskedAddress { get; private set; }

        /// <summary>The name shown to the user.</summary>
        public string DisplayName { get; set; }

        /// <summary>When the subscription was last fetched and decoded, or <c>null</c> if never.</summary>
        public DateTime? LastRefreshedUtc { get; set; }

        /// <summary>How many lines the last successful refresh refused.</summary>
        public int LastRejectedCount { get; set; }

        /// <summary>Why the last refresh failed, or <see cref="ErrorCode.None"/>.</summary>
        public ErrorCode LastError { get; set; }

        /// <summary>The usage the provider last reported, or <c>null</c>.</summary>
        public SubscriptionUsage Usage { get; set; }

        /// <summary>
        /// Keeps the scheme, host and any explicit port; drops user information, path, query and
        /// fragment, where tokens live.
        /// </summary>
        private static string Mask(string address)
        {
            Uri uri;
            if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out uri) || string.IsNullOrEmpty(uri.Host))
            {
                return "…";
            }

            string host = uri.HostNameType == UriHostNameType.IPv6 ? "[" + uri.DnsSafeHost + "]" : uri.Host;
            string port = uri.IsDefaultPort ? string.Empty : ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
            return uri.Scheme + "://" + host + port + "/…";
        }
    }
}
