namespace Brinoto.Core.Network
{
    /// <summary>
    /// What a <see cref="JournalRecord"/> records; <see cref="TransactionProjection"/> folds them in this vocabulary.
    /// </summary>
    /// <remarks>Kept in the journal, so the numbers are fixed.</remarks>
    public enum JournalRecordType
    {
        /// <summary>Not a type this build knows.</summary>
        Unknown = 0,

        /// <summary>The journal's own header: schema version and generation, no transaction.</summary>
        Header = 1,

        /// <summary>A transaction was opened.</summary>
        TransactionCreated = 2,

        /// <summary>The steps, with the prior state of each, are durable.</summary>
        IntentRecorded = 3,

        /// <summary>The last point at which nothing has been changed.</summary>
        Prepared = 4,

        /// <summary>A step is about to be applied; its outcome is unknown until the next record.</summary>
        StepApplying = 5,

        /// <summary>A step was applied, with the state observed afterwards.</summary>
        StepApplied = 6,

        /// <summary>A step definitely failed to apply.</summary>
        StepFailed = 7,

        /// <summary>Every step was applied.</summary>
        Applied = 8,

        /// <summary>The change is being proved.</summary>
        Verifying = 9,

        /// <summary>The change was proved and is kept.</summary>
        Committed = 10,

        /// <summary>The transaction's steps are being put back.</summary>
        RollbackStarted = 11,

        /// <summary>A step is about to be put back.</summary>
        StepReverting = 12,

        /// <summary>A step was judged and, where needed, put back; the decision says which.</summary>
        StepReverted = 13,

        /// <summary>Everything was put back.</summary>
        RolledBack = 14,

        /// <summary>Something could not be put back and is left to recovery.</summary>
        RecoveryRequired = 15,

        /// <summary>Recovery started on the transaction.</summary>
        RecoveryStarted = 16,

        /// <summary>Recovery finished with the transaction.</summary>
        Recovered = 17,

        /// <summary>The transaction failed.</summary>
        Failed = 18,

        /// <summary>The transaction was given up before anything was changed.</summary>
        Abandoned = 19
    }
}
