/*
 * Carries the outcome of one network transaction back to its caller: its id, state, failure code,
 * detail text, per-step outcomes and three flags about host changes, recovery and conflicts, with
 * success derived from the state alone.
 */
using System.Collections.Generic;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;

namespace Brinoto.Service.Network
{
    public sealed class TransactionResult
    {
        private readonly List<TransactionStepOutcome> _steps = new List<TransactionStepOutcome>();

        #region Public Properties

        public string TransactionId
        {
            get;
            private set;
        }

        public TransactionState State
        {
            get; set;
        }

        public string Detail { get; set; } = string.Empty;

        /// <summary>
        /// Only Committed counts as success, so a result whose FailureCode is still Success but
        /// whose State is anything else still reports false.
        /// </summary>
        public bool Succeeded
        {
            get { return State == TransactionState.Committed; }
        }

        public ErrorCode FailureCode
        {
            get; set;
        }

        /// <summary>
        /// Hands out the live list rather than a copy, so outcomes are added through this property
        /// while the list itself can never be swapped.
        /// </summary>
        public IList<TransactionStepOutcome> Steps
        {
            get { return _steps; }
        }

        public bool HostStateChanged
        {
            get; set;
        }

        public bool RequiresRecovery
        {
            get; set;
        }

        public bool HadConflict
        {
            get; set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// A null id is stored as an empty string, and the failure code starts at Success until a
        /// caller sets it.
        /// </summary>
        public TransactionResult(string transactionId, TransactionState state)
        {
            TransactionId = transactionId ?? string.Empty;
            State = state;
            FailureCode = ErrorCode.Success;
        }

        #endregion
    }
}
