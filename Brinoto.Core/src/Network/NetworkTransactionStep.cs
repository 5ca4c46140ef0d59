using System;

namespace Brinoto.Core.Network
{
    /// <summary>
    /// One step of a network transaction: the piece of state it touches, the operation, the state
    /// captured before it and the state it produces, and how far it has got.
    /// </summary>
    public sealed class NetworkTransactionStep
    {
        public NetworkTransactionStep(
            string stepId,
            NetworkStateKey key,
            NetworkStateOperation operation,
            NetworkStateValue before,
            NetworkStateValue after)
        {
            if (string.IsNullOrEmpty(stepId)) throw new ArgumentException("A step needs an identifier.", "stepId");
            if (key == null) throw new ArgumentNullException("key");
            if (before == null) throw new ArgumentNullException("before");
            if (after == null) throw new ArgumentNullException("after");

            StepId = stepId;
            Key = key;
            Operation = operation;
            Before = before;
            After = after;
            // A step is intact until the journal's copy of it fails to vouch for itself.
            IsIntact = true;
            Progress = StepProgress.Pending;
            Decision = RecoveryDecision.Unknown;
            ObservedFingerprint = string.Empty;
        }

        public string StepId { get; private set; }

        public NetworkStateKey Key { get; private set; }

        public NetworkStateOperation Operation { get; private set; }

        /// <summary>The state captured before the step; what putting it back restores.</summary>
        public NetworkStateValue Before { get; private set; }

        /// <summary>The state the step produces.</summary>
        public NetworkStateValue After { get; private set; }

        /// <summary>False when the captured states did not read back as they were sealed.</summary>
        public bool IsIntact { get; set; }

        public StepProgress Progress { get; set; }

        /// <summary>The last known decision about putting the step back.</summary>
        public RecoveryDecision Decision { get; set; }

        /// <summary>The fingerprint of the state last observed for the step's key.</summary>
        public string ObservedFingerprint { get; set; }

        /// <summary>
        /// True while the step may have left something on the host that has not been put back:
        /// from the moment applying started until putting back has settled it.
        /// </summary>
        public bool MayOwnHostState
        {
            get
            {
                switch (Progress)
                {
                    case StepProgress.ApplyStarted:
                    case StepProgress.Applied:
                    case StepProgress.ApplyFailed:
                    case StepProgress.RevertStarted:
                    case StepProgress.RevertUndetermined:
                    case StepProgress.RevertFailed:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>True when the journal cannot say whether the last thing started on the step took effect.</summary>
        public bool HasUnknownOutcome
        {
            get
            {
                return Progress == StepProgress.ApplyStarted ||
                       Progress == StepProgress.RevertStarted ||
                       Progress == StepProgress.RevertUndetermined;
            }
        }
    }
}
