namespace Brinoto.Core.Environment
{
    /// <summary>
    /// How far the local clock is from a reference clock; see <see cref="ClockSkew.Classify"/>.
    /// </summary>
    public enum ClockSkewSeverity
    {
        /// <summary>Up to and including 30 seconds.</summary>
        Acceptable,

        /// <summary>More than 30 seconds and less than 5 minutes.</summary>
        Warning,

        /// <summary>5 minutes or more: certificate and time-limited checks are likely to fail.</summary>
        Critical
    }
}
