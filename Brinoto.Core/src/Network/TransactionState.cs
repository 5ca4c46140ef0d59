namespace Brinoto.Core.Network
{
    /// <summary>
    /// Where a network transaction stands; see <see cref="TransactionStateMachine"/> for the legal moves.
    /// </summary>
    public enum TransactionState
    {
        /// <summary>No state yet: nothing was journalled.</summary>
        Unknown = 0,

        /// <summary>Opened in the journal.</summary>
        Created = 1,

        /// <summary>Prior state captured and the intent recorded; nothing changed yet.</summary>
        Prepared = 2,

        /// <summary>Steps are being applied.</summary>
        Applying = 3,

        /// <summary>Every step was applied.</summary>
        Applied = 4,

        /// <summary>The applied change is being proved.</summary>
        Verifying = 5,

        /// <summary>Proved, and kept.</summary>
        Committed = 6,

        /// <summary>The applied steps are being put back.</summary>
        RollingBack = 7,

        /// <summary>Everything the transaction changed was put back.</summary>
        RolledBack = 8,

        /// <summary>Something may still be changed and has to be put back by recovery.</summary>
        RecoveryRequired = 9,

        /// <summary>Recovery is putting the transaction's changes back.</summary>
        Recovering = 10,

        /// <summary>Recovery finished with the transaction.</summary>
        Recovered = 11,

        /// <summary>The transaction failed; what it changed may still need putting back.</summary>
        Failed = 12,

        /// <summary>Given up before any change was made.</summary>
        Abandoned = 13
    }
}
