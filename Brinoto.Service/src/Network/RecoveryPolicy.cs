using Brinoto.Core.Network;

namespace Brinoto.Service.Network
{
    /// <summary>
    /// The one rule for putting a journalled change back: restore a setting only while it still
    /// holds what Brinoto wrote, and leave it alone once anything else has changed it.
    /// </summary>
    public static class RecoveryPolicy
    {
        /// <summary>
        /// Compares what the host holds now with the step's before and after images.
        /// </summary>
        public static RecoveryDecision Decide(NetworkTransactionStep step, NetworkStateValue observed)
        {
            // Without a readable before image there is nothing to put back, and without a readable
            // observation there is no telling whose value the host holds.
            if (step.Before.IsUnreadable || observed.IsUnreadable)
            {
                return RecoveryDecision.CannotDetermine;
            }

            if (observed.Matches(step.Before))
            {
                return RecoveryDecision.AlreadyRestored;
            }

            if (observed.Matches(step.After))
            {
                return RecoveryDecision.NeedsRestore;
            }

            return RecoveryDecision.Conflict;
        }

        /// <summary>True only when the host still holds Brinoto's value and it has to be reverted.</summary>
        public static bool RequiresAction(RecoveryDecision decision)
        {
            return decision == RecoveryDecision.NeedsRestore;
        }
    }
}
