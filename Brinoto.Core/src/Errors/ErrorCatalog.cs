using System;
using System.Collections.Generic;

namespace Brinoto.Core.Errors
{
    /// <summary>
    /// Classifies raw diagnostic and technical detail strings into stable <see cref="ErrorCode"/> values,
    /// and records which codes carry a localized remedy.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Matching is by case-insensitive substring against a small ordered table. It returns only the
    /// first matching signature, so order encodes priority: specific conditions are checked before the
    /// generic transport signatures they often co-occur with.
    /// </para>
    /// </remarks>
    public static class ErrorCatalog
    {
        /// <summary>
        /// Order is priority and the first match wins. Broad entries like "dns", "x509", "tls: "
        /// and "timeout" sit after the specific phrases in their group and would mask later entries
        /// that contain them.
        /// </summary>
        private static readonly Signature[] Signatures = new Signature[]
        {
            // DNS
            new Signature("no such host", ErrorCode.DnsResolutionFailed),
            new Signature("name or service not known", ErrorCode.DnsResolutionFailed),
            new Signature("server misbehaving", ErrorCode.DnsResolutionFailed),
            new Signature("dns", ErrorCode.DnsResolutionFailed),

            // TLS / HTTPS certificate
            new Signature("certificate has expired", ErrorCode.SubscriptionCertificateInvalid),
            new Signature("certificate is not trusted", ErrorCode.SubscriptionCertificateInvalid),
            new Signature("unknown authority", ErrorCode.SubscriptionCertificateInvalid),
            new Signature("x509", ErrorCode.SubscriptionCertificateInvalid),
            new Signature("handshake failure", ErrorCode.TlsHandshakeFailed),
            new Signature("tls: ", ErrorCode.TlsHandshakeFailed),
            new Signature("could not create ssl/tls secure channel", ErrorCode.TlsHandshakeFailed),

            // TCP connection
            new Signature("connection refused", ErrorCode.ConnectionRefused),
            new Signature("actively refused", ErrorCode.ConnectionRefused),
            new Signature("connection reset", ErrorCode.ConnectionReset),
            new Signature("forcibly closed", ErrorCode.ConnectionReset),

            // Timeouts and reachability
            new Signature("context deadline exceeded", ErrorCode.ServerUnreachable),
            new Signature("i/o timeout", ErrorCode.ServerUnreachable),
            new Signature("timed out", ErrorCode.ServerUnreachable),
            new Signature("timeout", ErrorCode.ServerUnreachable),
            new Signature("no route to host", ErrorCode.ServerUnreachable),
            new Signature("network is unreachable", ErrorCode.ServerUnreachable),
            new Signature("host is unreachable", ErrorCode.ServerUnreachable),
        };

        // Codes with a canonical remedy string to display to the user when available.
        private static readonly HashSet<ErrorCode> CodesWithRemedy = new HashSet<ErrorCode>
        {
            ErrorCode.SystemClockWrong,
            ErrorCode.PrerequisiteMissing,
            ErrorCode.SubscriptionNotHttps,
            ErrorCode.SubscriptionCertificateInvalid,
            ErrorCode.UnsupportedOperatingSystem,
            ErrorCode.DnsResolutionFailed,
            ErrorCode.ProfileDecryptionFailed,
            ErrorCode.ResolverFallbackUnavailable,
            ErrorCode.ResolverUnreachable,
            ErrorCode.DnsPreferenceRejected,
            ErrorCode.UpdateOriginUnreachableWhileConnected,
        };

        /// <summary>
        /// Classifies a raw technical detail string into a stable <see cref="ErrorCode"/>.
        /// </summary>
        /// <param name="technicalMessage">
        /// A raw message, such as a structured diagnostic error line's detail or a component exception's
        /// message. Only the matched code is returned; the message text itself is never passed on.
        /// </param>
        /// <returns>The matching code, or <see cref="ErrorCode.Unexpected"/> if nothing matches.</returns>
        public static ErrorCode Classify(string technicalMessage)
        {
            if (string.IsNullOrEmpty(technicalMessage))
            {
                return ErrorCode.Unexpected;
            }

            // The comparison is ordinal ignore-case substring matching, so "DNS" inside a longer
            // word also matches.
            for (int i = 0; i < Signatures.Length; i++)
            {
                if (technicalMessage.IndexOf(
                    Signatures[i].Text,
                    StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return Signatures[i].Code;
                }
            }

            return ErrorCode.Unexpected;
        }

        /// <summary>Returns whether the given code has a canonical remedy string to display.</summary>
        public static bool HasRemedy(ErrorCode code)
        {
            return CodesWithRemedy.Contains(code);
        }

        /// <summary>Gets the total number of classification signatures in the table.</summary>
        public static int SignatureCount
        {
            get { return Signatures.Length; }
        }

        private sealed class Signature
        {
            public Signature(string text, ErrorCode code)
            {
                this.Text = text;
                this.Code = code;
            }

            public string Text { get; private set; }
            public ErrorCode Code { get; private set; }
        }
    }
}
