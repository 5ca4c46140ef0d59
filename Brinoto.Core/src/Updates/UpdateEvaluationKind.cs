namespace Brinoto.Core.Updates
{
    /// <summary>
    /// What evaluating a release manifest against the installed version concluded.
    /// </summary>
    public enum UpdateEvaluationKind
    {
        /// <summary>The manifest was not trusted or not usable; the evaluation's error says why.</summary>
        Refused,

        /// <summary>The manifest offers the installed version.</summary>
        UpToDate,

        /// <summary>The manifest offers an older version, which is never installed.</summary>
        NotNewer,

        /// <summary>The manifest offers a newer version.</summary>
        Available
    }
}
