using System;

namespace Brinoto.Engines
{
    /// <summary>
    /// What the compatibility decision determined, with the technical detail that explains
    /// it. This is not displayed as it stands: <see cref="Simplified.EngineCompatibilityText"/>
    /// turns it into the wording a person can act on.
    /// </summary>
    public sealed class EngineCompatibilityResult
    {
        public EngineCompatibilityResult(
            EngineCompatibilityVerdict verdict,
            string technicalDetail,
            string offendingValue = null)
        {
            // Only the detail is required; the offending value may be null, so readers must not
            // assume it is set for every verdict.
            if (technicalDetail == null) throw new ArgumentNullException("technicalDetail");

            Verdict = verdict;
            TechnicalDetail = technicalDetail;
            OffendingValue = offendingValue;
        }

        public EngineCompatibilityVerdict Verdict { get; private set; }

        /// <summary>
        /// Which feature, value, or protocol, so a support report can be acted on.
        /// </summary>
        public string TechnicalDetail { get; private set; }

        /// <summary>
        /// The certificate fingerprint, cipher name, obfuscation setting, and so on that
        /// triggered the verdict, when there is one. Empty for verdicts that are not about
        /// a particular value. Kept separate from the detail, which only says which feature.
        /// </summary>
        public string OffendingValue { get; private set; }

        /// <summary>
        /// True when the connection attempt can proceed.
        /// </summary>
        public bool IsUsable
        {
            get
            {
                // Exactly two verdicts let a connection proceed; every refusal and Unmeasured
                // verdict leaves this false.
                return Verdict == EngineCompatibilityVerdict.Supported ||
                       Verdict == EngineCompatibilityVerdict.SupportedUnderCompatibilityPolicy;
            }
        }

        /// <summary>
        /// True when the caller must tell the user something when it proceeds.
        /// </summary>
        public bool RequiresAnnouncement
        {
            // Implies IsUsable: the only verdict that needs an announcement is also one of the two
            // usable ones.
            get { return Verdict == EngineCompatibilityVerdict.SupportedUnderCompatibilityPolicy; }
        }
    }
}
