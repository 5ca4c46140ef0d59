using System;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Errors;
using Brinoto.Service.Network;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Reports what the service found its network state was like on its last check.
    /// </summary>
    ///
    /// <remarks>
    /// Answered from memory: the coordinator and the last recovery report are read as they stand,
    /// without doing the recovery work again per request.
    /// </remarks>
    public sealed class NetworkStateStatusHandler : IRequestHandler
    {
        private readonly Func<NetworkTransactionCoordinator> _coordinator;
        private readonly Func<RecoveryReport> _report;

        public NetworkStateStatusHandler(Func<NetworkTransactionCoordinator> coordinator, Func<RecoveryReport> report)
        {
            if (coordinator == null) { throw new ArgumentNullException("coordinator"); }
            if (report == null) { throw new ArgumentNullException("report"); }

            _coordinator = coordinator;
            _report = report;
        }

        /// <inheritdoc />
        public string Method
        {
            get { return "netstate.status"; }
        }

        /// <inheritdoc />
        public bool IsExpensive
        {
            get { return false; }
        }

        /// <inheritdoc />
        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            // Both delegates may return null; a null report leaves the counters at their defaults.
            var coordinator = _coordinator();
            var report = _report();

            var response = new NetworkStateStatusResponse
            {
                // A missing coordinator or a blocked one both mean changes cannot be allowed; this
                // just carries that out to the UI.
                JournalPresent = coordinator != null,
                ChangesAllowed = coordinator != null && coordinator.RecoveryComplete && coordinator.BlockedBy == ErrorCode.None,
                BlockedByCode = coordinator == null
                    ? (int)ErrorCode.NetworkStateJournalUnavailable
                    : (int)coordinator.BlockedBy
            };

            if (report != null)
            {
                response.JournalDamaged = report.JournalDamaged;
                response.JournalRepaired = report.JournalRepaired;
                response.TransactionsExamined = report.TransactionsExamined;
                response.TransactionsRecovered = report.TransactionsRecovered;
                response.StepsRestored = report.StepsRestored;
                response.Conflicts = report.Conflicts;
                response.Unresolved = report.Unresolved;
            }

            return RequestResult.Success(response);
        }
    }
}
