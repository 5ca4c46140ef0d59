namespace Brinoto.Core.Network
{
    /// <summary>What was found, and done, when a step was to be put back.</summary>
    /// <remarks>Kept in the journal, so the numbers are fixed.</remarks>
    public enum RecoveryDecision
    {
        /// <summary>Not decided.</summary>
        Unknown = 0,

        /// <summary>The host already holds the step's prior state; nothing was done.</summary>
        AlreadyRestored = 1,

        /// <summary>The host holds what the step put there, so the prior state was put back.</summary>
        NeedsRestore = 2,

        /// <summary>The host holds something else, set from outside; it was left alone.</summary>
        Conflict = 3,

        /// <summary>The host's state could not be read, so nothing was overwritten.</summary>
        CannotDetermine = 4,

        /// <summary>Putting the prior state back was tried and failed.</summary>
        RestoreFailed = 5
    }
}
