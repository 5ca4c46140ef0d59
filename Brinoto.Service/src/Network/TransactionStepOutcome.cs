/*
 * Holds one step's id, kind of network state, progress and recovery decision as values fixed by
 * the constructor, with private setters and no checks, so a null id is kept exactly as given.
 */
using Brinoto.Core.Network;

namespace Brinoto.Service.Network
{
    public sealed class TransactionStepOutcome
    {
        public TransactionStepOutcome(string stepId, NetworkStateKind kind, StepProgress progress, RecoveryDecision decision)
        {
            StepId = stepId;
            Kind = kind;
            Progress = progress;
            Decision = decision;
        }

        public string StepId
        {
            get;
            private set;
        }

        public NetworkStateKind Kind
        {
            get;
            private set;
        }

        public StepProgress Progress
        {
            get;
            private set;
        }

        public RecoveryDecision Decision
        {
            get;
            private set;
        }
    }
}
