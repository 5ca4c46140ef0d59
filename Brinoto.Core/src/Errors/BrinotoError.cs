using System;
using System.Collections.Generic;
using System.Globalization;

namespace Brinoto.Core.Errors
{
    /// <summary>
    /// A classified failure: a stable <see cref="ErrorCode"/> paired with internal technical detail that
    /// is safe for diagnostic logs but must never reach an end user directly.
    /// </summary>
    /// <remarks>
    /// <para>
    /// User-facing wording is deliberately not stored here. <see cref="TechnicalDetail"/> carries raw
    /// detail for diagnostics; the localized strings the user actually sees are supplied by a translation
    /// component at display time, keyed by <see cref="UserMessageKey"/> (for example
    /// <c>Error_SubscriptionCertificateInvalid</c>), with a separate optional remedy key (for example
    /// <c>Remedy_SubscriptionCertificateInvalid</c>) available only when
    /// <see cref="ErrorCatalog.HasRemedy"/> is true. This type returns only the keys and any named
    /// arguments for this failure.
    /// </para>
    /// </remarks>
    public sealed class BrinotoError
    {
        /// <summary>
        /// One shared empty dictionary is used for every error built without arguments.
        /// </summary>
        private static readonly IDictionary<string, string> NoArguments =
            new Dictionary<string, string>(0);

        public BrinotoError(
            ErrorCode code,
            string technicalDetail,
            IDictionary<string, string> arguments = null)
        {
            if (technicalDetail == null)
            {
                throw new ArgumentNullException("technicalDetail");
            }

            this.Code = code;
            this.TechnicalDetail = technicalDetail;
            // Arguments is never null, so callers may enumerate it without checking.
            this.Arguments = arguments ?? NoArguments;
        }

        /// <summary>Gets the stable error code classification.</summary>
        public ErrorCode Code { get; private set; }

        /// <summary>
        /// Gets the original raw detail text for diagnostics and tests.
        /// </summary>
        public string TechnicalDetail { get; private set; }

        /// <summary>
        /// Gets named arguments supplied by the caller to parametrize the
        /// localized message.
        /// </summary>
        public IDictionary<string, string> Arguments { get; private set; }

        /// <summary>
        /// Gets the translation key for this code's user-facing message ("Error_" followed by the code name).
        /// </summary>
        public string UserMessageKey
        {
            // Changing the ErrorCode enum member names changes these translation keys.
            get { return "Error_" + this.Code.ToString(); }
        }

        /// <summary>
        /// Gets the translation key for this code's actionable remedy, or null if the code carries no
        /// canonical remedy string.
        /// </summary>
        public string RemedyKey
        {
            get
            {
                // The remedy key exists only for codes in the catalog's remedy set, so
                // translations are needed just for those.
                if (!ErrorCatalog.HasRemedy(this.Code))
                {
                    return null;
                }
                return "Remedy_" + this.Code.ToString();
            }
        }

        /// <summary>
        /// Returns a diagnostic string including the original detail, suitable for logs only. Never
        /// surfaced to an end user.
        /// </summary>
        public override string ToString()
        {
            // Example: "DnsResolutionFailed (n): no such host", where n is the code's numeric
            // value.
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0} ({1}): {2}",
                this.Code,
                (int)this.Code,
                this.TechnicalDetail);
        }

        /// <summary>
        /// Convenience factory for the common case of a single named argument.
        /// </summary>
        public static BrinotoError WithArgument(
            ErrorCode code,
            string technicalDetail,
            string argumentName,
            string argumentValue)
        {
            Dictionary<string, string> arguments = new Dictionary<string, string>(1);
            // A null argument name makes the dictionary indexer throw.
            arguments[argumentName] = argumentValue;
            return new BrinotoError(code, technicalDetail, arguments);
        }
    }
}
