using System;
using System.Globalization;
using Brinoto.Core.Connection;

namespace Brinoto.Core.Subscriptions
{
    /// <summary>
    /// Traffic use and expiry as a subscription provider reports them in the
    /// <c>subscription-userinfo</c> response header:
    /// <c>upload=123; download=456; total=789; expire=1735689600</c>.
    /// </summary>
    /// <remarks>
    /// Byte counts are in bytes; <c>expire</c> is in seconds since 1970-01-01 UTC. A total or an
    /// expiry of 0 means the provider sets no limit.
    /// </remarks>
    public sealed class SubscriptionUsage
    {
        /// <summary>Longest header value read.</summary>
        private const int MaximumHeaderLength = 1024;

        public long? UploadBytes { get; set; }

        public long? DownloadBytes { get; set; }

        /// <summary>The allowance, or <c>null</c> when there is none.</summary>
        public long? TotalBytes { get; set; }

        /// <summary>When the subscription ends, or <c>null</c> when it does not.</summary>
        public DateTime? ExpiresUtc { get; set; }

        /// <summary>When the provider reported these figures.</summary>
        public DateTime ReportedAtUtc { get; set; }

        /// <summary>
        /// Reads the header value.
        /// </summary>
        /// <returns>The usage, or <c>null</c> when the header is absent or names none of the fields.</returns>
        public static SubscriptionUsage TryParse(string userInfoHeader, DateTime reportedAtUtc)
        {
            if (string.IsNullOrEmpty(userInfoHeader) || userInfoHeader.Length > MaximumHeaderLength)
            {
                return null;
            }

            SubscriptionUsage usage = new SubscriptionUsage();
            usage.ReportedAtUtc = reportedAtUtc;
            bool any = false;

            foreach (string pair in userInfoHeader.Split(';'))
            {
                int separator = pair.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }

                string key = pair.Substring(0, separator).Trim();
                long value;
                // Some providers send fractional byte counts; only the whole part is kept.
                string text = pair.Substring(separator + 1).Trim();
                int point = text.IndexOf('.');
                if (point >= 0)
                {
                    text = text.Substring(0, point);
                }

                if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value))
                {
                    continue;
                }

                switch (key.ToLowerInvariant())
                {
                    case "upload":
                        usage.UploadBytes = value;
                        any = true;
                        break;
                    case "download":
                        usage.DownloadBytes = value;
                        any = true;
                        break;
                    case "total":
                        usage.TotalBytes = value == 0 ? (long?)null : value;
                        any = true;
                        break;
                    case "expire":
                        usage.ExpiresUtc = ToUtc(value);
                        any = true;
                        break;
                }
            }

            return any ? usage : null;
        }

        /// <summary>
        /// The standing these figures give at <paramref name="utcNow"/>: expired once the expiry
        /// has passed, out of quota once upload and download together reach the allowance, and
        /// active otherwise.
        /// </summary>
        public SubscriptionStanding StandingAt(DateTime utcNow)
        {
            if (ExpiresUtc.HasValue && ExpiresUtc.Value <= utcNow)
            {
                return SubscriptionStanding.Expired;
            }

            if (TotalBytes.HasValue && TotalBytes.Value > 0
                && (decimal)(UploadBytes ?? 0) + (DownloadBytes ?? 0) >= TotalBytes.Value)
            {
                return SubscriptionStanding.QuotaExhausted;
            }

            return SubscriptionStanding.Active;
        }

        private static DateTime? ToUtc(long seconds)
        {
            // 0 means no expiry. Values past the calendar's end are read as no expiry too.
            if (seconds <= 0 || seconds > 253402300799L)
            {
                return null;
            }

            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }
    }
}
