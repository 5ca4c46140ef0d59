using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace Brinoto.Core.Network
{
    /// <summary>
    /// One change a plan intends, to one piece of the network's state.
    /// </summary>
    /// <remarks>
    /// A step names which piece of state a change touches, what to do to it, and what it is
    /// expected to look like afterwards. It carries no actuator.
    /// </remarks>
    public sealed class PlannedNetworkStep
    {
        /// <summary>
        /// The most characters a step identifier may hold.
        /// </summary>
        public const int MaximumStepIdLength = 64;

        /// <summary>Creates a step that intends the piece of state to end up as the value.</summary>
        public PlannedNetworkStep(string stepId, NetworkStateKey key, NetworkStateOperation operation, NetworkStateValue desired)
        {
            // Checked before any other argument, so a bad identifier is reported first.
            ValidateStepId(stepId);
            if (key == null) throw new ArgumentNullException("key");
            if (operation == NetworkStateOperation.Unspecified)
            {
                throw new ArgumentException("A planned step needs a known operation.", "operation");
            }
            if (desired == null) throw new ArgumentNullException("desired");
            // Only an unreadable value is refused here; the next two checks tie Present and Absent
            // to the operation.
            if (desired.IsUnreadable)
            {
                throw new ArgumentException("A planned step cannot ask for an unreadable value.", "desired");
            }
            // Delete must ask for Absent, and Create or Modify must ask for Present, so the
            // desired value always says whether the state should exist afterwards.
            if (operation == NetworkStateOperation.Delete && desired.IsPresent)
            {
                throw new ArgumentException("A delete step must name the absent value as its result.", "desired");
            }
            if (operation != NetworkStateOperation.Delete && !desired.IsPresent)
            {
                throw new ArgumentException("A create or modify step must name the value it produces.", "desired");
            }

            StepId = stepId;
            Key = key;
            Operation = operation;
            Desired = desired;
        }

        public string StepId { get; private set; }

        public NetworkStateKey Key { get; private set; }

        public NetworkStateOperation Operation { get; private set; }

        public NetworkStateValue Desired { get; private set; }

        private static void ValidateStepId(string stepId)
        {
            if (string.IsNullOrEmpty(stepId))
            {
                throw new ArgumentException("A planned step needs an identifier.", "stepId");
            }
            if (stepId.Length > MaximumStepIdLength)
            {
                throw new ArgumentException("The step identifier is longer than the accepted maximum.", "stepId");
            }
            // ASCII letters, digits, dot, dash and underscore only; char comparison leaves out
            // letters outside ASCII.
            for (var i = 0; i < stepId.Length; i++)
            {
                var c = stepId[i];
                var acceptable = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                                 (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '_';
                if (!acceptable)
                {
                    throw new ArgumentException("A step identifier may contain only letters, digits, dot, dash, and underscore.", "stepId");
                }
            }
        }
    }

    /// <summary>
    /// What one run intends to change, before it changes anything.
    /// </summary>
    public sealed class NetworkChangePlan
    {
        /// <summary>
        /// The most steps a plan may carry.
        /// </summary>
        public const int MaximumStepCount = 64;

        private readonly List<PlannedNetworkStep> _steps;

        public NetworkChangePlan(NetworkTransactionKind kind, IEnumerable<PlannedNetworkStep> steps)
        {
            if (kind == NetworkTransactionKind.Unspecified)
            {
                throw new ArgumentException("A plan needs a known kind.", "kind");
            }
            if (steps == null) throw new ArgumentNullException("steps");

            // Copied once, so later changes to the caller's sequence do not reach the plan and the
            // checks below hold for the plan's whole life.
            _steps = new List<PlannedNetworkStep>(steps);
            if (_steps.Count == 0)
            {
                throw new ArgumentException("A plan needs at least one step.", "steps");
            }
            if (_steps.Count > MaximumStepCount)
            {
                throw new ArgumentException("A plan carries more steps than the accepted maximum.", "steps");
            }

            // Ordinal comparison, so identifiers differing only in case count as two different
            // steps.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var keys = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < _steps.Count; i++)
            {
                var step = _steps[i];
                // Null is found here, not when the list is copied, so the message names a null
                // step.
                if (step == null)
                {
                    throw new ArgumentException("A plan carries a null step.", "steps");
                }
                if (!ids.Add(step.StepId))
                {
                    throw new ArgumentException("A plan carries the same step identifier twice.", "steps");
                }
                // Keys are compared by canonical form, kind and scope together, so one step per
                // piece of state; the same scope under two kinds is allowed.
                if (!keys.Add(step.Key.Canonical))
                {
                    throw new ArgumentException("A plan changes the same piece of network state twice.", "steps");
                }
            }

            // Kind is set only after every check has passed, so a plan that throws leaves no
            // partial object behind.
            Kind = kind;
        }

        public NetworkTransactionKind Kind { get; private set; }

        public IList<PlannedNetworkStep> Steps
        {
            // A read-only wrapper over the internal list; callers see the steps but cannot add,
            // remove or replace them.
            get { return new ReadOnlyCollection<PlannedNetworkStep>(_steps); }
        }

        /// <summary>
        /// Asks whether the observed state abides by the plan. Optional.
        /// </summary>
        public Func<CancellationToken, Task<bool>> Verification { get; set; }

        /// <summary>
        /// Called with a step identifier when that step is about to be applied. Optional.
        /// </summary>
        public Action<string> StepStarted { get; set; }
    }

}
