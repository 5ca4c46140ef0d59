using System;
using System.Threading;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Contracts.Messages;
using Brinoto.Diagnostics.Logging;
using Brinoto.Platform.Journal;
using Brinoto.Service.Network;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Puts Brinoto's own network settings back from the network state journal on request.
    /// </summary>
    ///
    /// <remarks>
    /// <para>It uses the recovery manager the service already holds rather than building another
    /// one.</para>
    ///
    /// <para>It will not run while a connection is in progress, because then the routes and the
    /// resolver belong to that connection and restoring around it would disconnect it. The client is
    /// expected to stop first.</para>
    /// </remarks>
    public sealed class NetworkRepairHandler : IRequestHandler
    {
        private readonly Func<RecoveryManager> _recovery;
        private readonly Func<ConnectionPhase> _phase;
        private readonly Func<bool> _tunnelAdapterPresent;
        private readonly Logger _log;
        private int _running;

        public NetworkRepairHandler(
            Func<RecoveryManager> recovery,
            Func<ConnectionPhase> phase,
            Func<bool> tunnelAdapterPresent,
            Logger log)
        {
            if (recovery == null) { throw new ArgumentNullException("recovery"); }
            if (phase == null) { throw new ArgumentNullException("phase"); }
            if (tunnelAdapterPresent == null) { throw new ArgumentNullException("tunnelAdapterPresent"); }
            if (log == null) { throw new ArgumentNullException("log"); }

            _recovery = recovery;
            _phase = phase;
            _tunnelAdapterPresent = tunnelAdapterPresent;
            _log = log.ForCategory("repair");
        }

        /// <inheritdoc />
        public string Method
        {
            get { return "netstate.repair"; }
        }

        /// <inheritdoc />
        public bool IsExpensive
        {
            // It edits the system's own network configuration; two running together is meaningless.
            get { return true; }
        }

        /// <inheritdoc />
        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            // The delegates are read on every request, so they reflect the service's current state
            // rather than its state at construction.
            var recovery = _recovery();
            if (recovery == null)
            {
                return RequestResult.Failure(
                    ErrorCode.NetworkStateJournalUnavailable,
                    "This run has no network state journal, so there is nothing to repair from.");
            }

            // The phase is read once; a connection starting after this check is not blocked by it.
            var phase = _phase();
            if (!ConnectionPhases.AllowsManualRepair(phase))
            {
                _log.Information("A repair was refused because a connection is in progress",
                    new LogField("phase", phase));
                return RequestResult.Failure(
                    ErrorCode.RepairNotSafeDuringConnection,
                    "A connection is running or being built, so its own routes and resolvers would be what got restored away.");
            }

            // One repair at a time: two of them would race for the same record and edit the machine
            // at the same moment, for nothing.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                return RequestResult.Failure(
                    ErrorCode.RepairAlreadyRunning, "A repair is already running.");
            }

            try { return Run(recovery); }
            finally { Interlocked.Exchange(ref _running, 0); }
        }

        private RequestResult Run(RecoveryManager recovery)
        {
            _log.Information("A repair of Brinoto's own network settings was asked for");

            RecoveryReport report;
            try
            {
                // Blocks this connection's thread until recovery ends; there is no cancellation,
                // so a client that disconnects does not stop the repair.
                report = recovery.RunAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (JournalException exception)
            {
                _log.Error("The repair could not read the network state journal",
                    new LogField("code", exception.Code));
                return RequestResult.Failure(exception.Code, exception.Message);
            }

            var response = new NetworkRepairResponse
            {
                Outcome = OutcomeFor(report, AdapterStillPresent()),
                Restored = report.StepsRestored,
                Conflicts = report.Conflicts,
                Unresolved = report.Unresolved,
                TransactionsExamined = report.TransactionsExamined,
                TransactionsRecovered = report.TransactionsRecovered,
                JournalRepaired = report.JournalRepaired,
                ChangesAllowed = report.SafeToProceed,
                FailureCodeName = report.FailureCode == 0 ? null : report.FailureCode.ToString()
            };

            _log.Information("A repair finished", new LogField("outcome", response.Outcome),
                new LogField("restored", response.Restored), new LogField("conflicts", response.Conflicts),
                new LogField("unresolved", response.Unresolved), new LogField("changesAllowed", response.ChangesAllowed));

            return RequestResult.Success(response);
        }

        private bool AdapterStillPresent()
        {
            try { return _tunnelAdapterPresent(); }
            catch (Exception exception)
            {
                // The repair itself already ran; this is only used to describe the outcome, so a
                // failed check counts as no adapter rather than failing the request.
                _log.Warning("The repair could not check for a tunnel adapter", new LogField("detail", exception.Message));
                return false;
            }
        }

        /// <summary>
        /// Turns what the recovery manager found into the user-facing outcome.
        /// </summary>
        /// <remarks>
        /// Order matters: a journal that is damaged or left work unresolved must outrank everything,
        /// because then the rest of the report does not describe the machine fully.
        /// </remarks>
        internal static NetworkRepairOutcome OutcomeFor(RecoveryReport report, bool tunnelAdapterPresent)
        {
            if (report == null) { throw new ArgumentNullException("report"); }

            // For example, 3 restored with 1 unresolved is Failed, not Restored.
            if (!report.SafeToProceed || report.Unresolved > 0 || report.JournalDamaged)
            {
                return NetworkRepairOutcome.Failed;
            }

            // A tunnel adapter that is still present means the conditions for a clean repair are not right.
            if (tunnelAdapterPresent)
            {
                return NetworkRepairOutcome.SkippedOwnershipChanged;
            }

            // Conflicts with some steps restored is a partial result and is reported as
            // SkippedOwnershipChanged; conflicts with nothing restored are reported as Conflict.
            if (report.Conflicts > 0)
            {
                return report.StepsRestored > 0
                    ? NetworkRepairOutcome.SkippedOwnershipChanged
                    : NetworkRepairOutcome.Conflict;
            }

            // A clean report with zero steps means the journal held nothing to undo.
            return report.StepsRestored > 0 ? NetworkRepairOutcome.Restored : NetworkRepairOutcome.AlreadyClean;
        }
    }
}
