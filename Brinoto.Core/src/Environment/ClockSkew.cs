using System;

namespace Brinoto.Core.Environment
{
    /// <summary>
    /// Classifies an observed NTP-versus-local clock offset: acceptable up to 30 seconds, warning
    /// above 30 seconds and below 5 minutes, and critical at 5 minutes or more.
    /// </summary>
    /// <remarks>
    /// Acquiring the NTP observation is an application concern; this type owns only the threshold
    /// classification.
    /// </remarks>
    public static class ClockSkew
    {
        /// <summary>Maximum acceptable skew: up to and including 30 seconds.</summary>
        public static readonly TimeSpan AcceptableThreshold = TimeSpan.FromSeconds(30);

        /// <summary>Critical threshold: a skew of 5 minutes or more.</summary>
        public static readonly TimeSpan CriticalThreshold = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Classifies an observed NTP-compared clock skew. The skew's sign is irrelevant; only its
        /// magnitude matters, so this works for both fast and slow local clocks.
        /// </summary>
        public static ClockSkewSeverity Classify(TimeSpan skew)
        {
            // Negate handles a negative skew. Note that TimeSpan.MinValue has no positive
            // counterpart.
            TimeSpan absolute = skew < TimeSpan.Zero ? skew.Negate() : skew;

            // Critical is checked first and is inclusive: exactly 5 minutes is Critical, while
            // exactly 30 seconds is still Acceptable.
            if (absolute >= CriticalThreshold)
            {
                return ClockSkewSeverity.Critical;
            }
            if (absolute > AcceptableThreshold)
            {
                return ClockSkewSeverity.Warning;
            }
            return ClockSkewSeverity.Acceptable;
        }
    }
}
