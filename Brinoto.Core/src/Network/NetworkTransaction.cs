using System;
using System.Collections.Generic;
using Brinoto.Core.Errors;

namespace Brinoto.Core.Network
{
    /// <summary>
    /// A network transaction as its journal records describe it; built by <see cref="TransactionProjection"/>.
    /// </summary>
    public sealed class NetworkTransaction
    {
        private readonly List<NetworkTransactionStep> _steps = new List<NetworkTransactionStep>();
        private readonly List<JournalNote> _failureMetadata = new List<JournalNote>();

        public NetworkTransaction(string transactionId)
        {
            if (string.IsNullOrEmpty(transactionId)) throw new ArgumentException("A transaction needs an identifier.", "transactionId");

            TransactionId = transactionId;
            ServiceInstanceId = string.Empty;
            CreatedAtUtc = string.Empty;
            UpdatedAtUtc = string.Empty;
            State = TransactionState.Unknown;
            FailureCode = ErrorCode.None;
        }

        public string TransactionId { get; private set; }

        public int SchemaVersion { get; set; }

        public NetworkTransactionKind Kind { get; set; }

        public string ServiceInstanceId { get; set; }

        public string CreatedAtUtc { get; set; }

        public string UpdatedAtUtc { get; set; }

        /// <summary>The sequence of the record that created the transaction.</summary>
        public long FirstSequence { get; set; }

        /// <summary>The sequence of the latest record about the transaction.</summary>
        public long LastSequence { get; set; }

        public TransactionState State { get; set; }

        /// <summary>The code of the latest failure recorded for the transaction.</summary>
        public ErrorCode FailureCode { get; set; }

        /// <summary>The notes that came with the latest failure.</summary>
        public IList<JournalNote> FailureMetadata { get { return _failureMetadata; } }

        /// <summary>The steps, in the order the intent named them.</summary>
        public IList<NetworkTransactionStep> Steps { get { return _steps; } }

        public bool IsTerminal { get { return TransactionStateMachine.IsTerminal(State); } }

        /// <summary>
        /// True while any step may have left something on the host that has not been put back,
        /// whatever the transaction's state: a committed transaction owns its changes until they
        /// are released.
        /// </summary>
        public bool MayOwnHostState
        {
            get
            {
                for (int index = 0; index < _steps.Count; index++)
                {
                    if (_steps[index].MayOwnHostState)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>The steps whose last started action has no recorded outcome.</summary>
        public IList<NetworkTransactionStep> UnknownOutcomeSteps
        {
            get
            {
                var result = new List<NetworkTransactionStep>();
                for (int index = 0; index < _steps.Count; index++)
                {
                    if (_steps[index].HasUnknownOutcome)
                    {
                        result.Add(_steps[index]);
                    }
                }
                return result;
            }
        }

        /// <summary>The step with the identifier, or null when the intent named none.</summary>
        public NetworkTransactionStep FindStep(string stepId)
        {
            if (string.IsNullOrEmpty(stepId))
            {
                return null;
            }

            for (int index = 0; index < _steps.Count; index++)
            {
                if (string.Equals(_steps[index].StepId, stepId, StringComparison.Ordinal))
                {
                    return _steps[index];
                }
            }
            return null;
        }
    }
}
