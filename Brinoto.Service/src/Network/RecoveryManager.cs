using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Diagnostics.Logging;
using Brinoto.Platform.Journal;
using Brinoto.Platform.Network;

namespace Brinoto.Service.Network
{
    /// <summary>
    /// Undoes anything this service had done to the host's network state but did not
    /// record as put back.
    ///
    /// The scenario this is built for is the most ordinary one in administration: the
    /// service is stopped through the service manager, which is allowed to kill it, or
    /// the machine loses power, in the middle of an engine run. The host is then left
    /// routing through a private endpoint that has died with the container. Left alone
    /// that is not a degraded mode, it is a machine that has lost its connectivity.
    ///
    /// Nothing here is ever allowed to make things worse. A record that cannot be read,
    /// a change that cannot be put back, or a host whose settings have since been changed
    /// by someone else are all reported instead of overwritten. The one rule it will
    /// never break is: do not write to the host's network configuration, or start an
    /// engine, while an unfinished transaction may still be restored.
    /// </summary>
    public sealed class RecoveryManager
    {
        #region Internal Fields

        private readonly IJournalStore _journal;
        private readonly INetworkMutationProvider _provider;
        private readonly Logger _log;
        private readonly NetworkTransactionOptions _options;
        private readonly NetworkTransactionCoordinator _coordinator;

        // Recovery and a release must not interleave. Two passes reverting the same
        // transaction would each see the host changed and each "restore" it, so one of
        // them would put the settings back onto what the other put there a moment
        // before, and the record would then claim two different things about one step.
        private readonly SemaphoreSlim _pass = new SemaphoreSlim(1, 1);

        #endregion

        #region Constructors

        public RecoveryManager(IJournalStore journal, INetworkMutationProvider provider, Logger log,
            NetworkTransactionOptions options, NetworkTransactionCoordinator coordinator)
        {
            if (journal == null)
                throw new ArgumentNullException("journal");
            
            if (provider == null)
                throw new ArgumentNullException("provider");
            
            if (log == null)
                throw new ArgumentNullException("log");
            
            if (coordinator == null)
                throw new ArgumentNullException("coordinator");

            _journal = journal;
            _provider = provider;
            _log = log.ForCategory("recovery");
            _options = options ?? new NetworkTransactionOptions();
            _coordinator = coordinator;
        }

        #endregion

        #region Internal Methods

        private async Task<RecoveryReport> RunCoreAsync(CancellationToken cancellationToken)
        {
            RecoveryReport report = new RecoveryReport();

            FileJournalStore fileJournal = _journal as FileJournalStore;
            
            if (fileJournal != null && !string.IsNullOrEmpty(fileJournal.RepairDetail))
            {
                report.JournalRepaired = true;
                report.JournalRepairDetail = fileJournal.RepairDetail;

                _log.Warning("The network state journal ended part-way through a record and was repaired",
                    new LogField("detail", fileJournal.RepairDetail));
            }

            JournalReadResult read;
            try
            {
                read = _journal.Read();
            }
            catch (JournalException exception)
            {
                // A journal that cannot be read at all is treated like one that was read
                // as not adding up: there is no understanding of what this host was
                // meant to be doing.
                return Halt(report, exception.Code, exception.Message, true);
            }

            JournalProjection projection = TransactionProjection.Project(read.Records);
            report.TransactionsExamined = projection.Transactions.Count;

            foreach (string fault in projection.Faults)
            {
                report.Faults.Add(fault);

                _log.Error("The network state journal does not describe a consistent history",
                    new LogField("fault", fault));
            }

            int restored = 0;
            int conflicts = 0;
            int unresolved = 0;

            foreach (NetworkTransaction transaction in projection.Transactions)
            {
                if (transaction.IsTerminal && !transaction.MayOwnHostState)
                    continue;

                RevertSummary summary = await RecoverOneAsync(transaction, cancellationToken).ConfigureAwait(false);

                report.TransactionsRecovered++;
                restored += summary.Restored;
                conflicts += summary.Conflicts;
                unresolved += summary.Unresolved;

                if (summary.JournalFailed)
                {
                    report.StepsRestored = restored;
                    report.Conflicts = conflicts;
                    report.Unresolved = unresolved;

                    return Halt(report, ErrorCode.NetworkJournalWriteFailed,
                        "The journal stopped accepting records during recovery, so recovery cannot continue safely.", false);
                }
            }

            report.StepsRestored = restored;
            report.Conflicts = conflicts;
            report.Unresolved = unresolved;

            if (projection.HasFaults)
            {
                return Halt(report, ErrorCode.NetworkOperationFailed,
                    "The network state journal was read but does not describe a consistent history. " +
                    "Everything readable was restored; no new change is allowed until this is resolved.", true);
            }

            if (unresolved > 0)
            {
                return Halt(report, ErrorCode.NetworkRecoveryRequired,
                    string.Format(CultureInfo.InvariantCulture,
                        "{0} network change(s) could not be put back.", unresolved), false);
            }

            TryCompact(read, projection, report);

            report.SafeToProceed = true;
            report.FailureCode = ErrorCode.Success;
            _coordinator.Unblock();
            _coordinator.MarkRecoveryComplete();

            _log.Information("Network state recovery finished", new[]
            {
                new LogField("transactions", report.TransactionsExamined),
                new LogField("recovered", report.TransactionsRecovered),
                new LogField("restored", report.StepsRestored),
                new LogField("conflicts", report.Conflicts)
            });

            return report;
        }

        private async Task<ReleaseOutcome> ReleaseCoreAsync(string transactionId, CancellationToken cancellationToken)
        {
            ReleaseOutcome outcome = new ReleaseOutcome();

            if (string.IsNullOrEmpty(transactionId))
            {
                outcome.Succeeded = true;
                return outcome;
            }

            JournalReadResult read;
            
            try
            {
                read = _journal.Read();
            }
            catch (JournalException exception)
            {
                outcome.Succeeded = false;
                outcome.FailureCode = exception.Code;
                outcome.Detail = exception.Message;
                return outcome;
            }

            JournalProjection projection = TransactionProjection.Project(read.Records);
            NetworkTransaction transaction = null;
            
            foreach (NetworkTransaction candidate in projection.Transactions)
            {
                if (string.Equals(candidate.TransactionId, transactionId, StringComparison.Ordinal))
                {
                    transaction = candidate;
                    break;
                }
            }

            if (transaction == null)
            {
                // There is nothing here of this kind, so there is nothing for an
                // operator to undo and nothing to unblock.
                outcome.Succeeded = true;
                return outcome;
            }

            RevertSummary summary = await TransactionReverter.RevertAsync(_provider, _journal, _log, _options,
                transaction.TransactionId, _coordinator.ServiceInstanceId, transaction.Steps, cancellationToken).ConfigureAwait(false);

            outcome.Restored = summary.Restored;
            outcome.Conflicts = summary.Conflicts;
            outcome.Unresolved = summary.Unresolved;

            if (summary.JournalFailed)
            {
                outcome.Succeeded = false;
                outcome.FailureCode = ErrorCode.NetworkJournalWriteFailed;
                outcome.Detail = "The journal stopped accepting records during disconnect.";
                _coordinator.Block(outcome.FailureCode, outcome.Detail);
                return outcome;
            }

            if (summary.Unresolved > 0)
            {
                outcome.Succeeded = false;
                outcome.FailureCode = ErrorCode.NetworkRestoreFailed;
                outcome.Detail = string.Format(CultureInfo.InvariantCulture,
                    "{0} network change(s) could not be put back.", summary.Unresolved);
                _coordinator.Block(outcome.FailureCode, outcome.Detail);
                return outcome;
            }

            outcome.Succeeded = true;

            _log.Information("A network transaction was released", new[]
            {
                new LogField("transaction", transaction.TransactionId),
                new LogField("restored", outcome.Restored),
                new LogField("conflicts", outcome.Conflicts)
            });

            return outcome;
        }

        private async Task<RevertSummary> RecoverOneAsync(NetworkTransaction transaction, CancellationToken cancellationToken)
        {
            _log.Warning("An unfinished network transaction was found and is being recovered", new[]
            {
                new LogField("transaction", transaction.TransactionId),
                new LogField("state", transaction.State),
                new LogField("kind", transaction.Kind),
                new LogField("unknownOutcomeSteps", transaction.UnknownOutcomeSteps.Count)
            });

            bool reopened = !transaction.IsTerminal;

            if (reopened)
            {
                // Only a transaction not yet marked as requiring recovery gets one. One
                // already marked has its failure on record, and marking it again is a move
                // the state machine forbids.
                if (transaction.State != TransactionState.RecoveryRequired)
                {
                    if (!TryAppend(JournalRecordFactory.Failure(JournalRecordType.RecoveryRequired, transaction.TransactionId,
                        _coordinator.ServiceInstanceId, ErrorCode.NetworkTransactionRecovered, new[]
                        {
                            new JournalNote("priorState", transaction.State.ToString())
                        })))
                    {
                        return new RevertSummary { JournalFailed = true };
                    }
                }

                if (!TryAppend(JournalRecordFactory.Milestone(JournalRecordType.RecoveryStarted,
                    transaction.TransactionId, _coordinator.ServiceInstanceId)))
                {
                    return new RevertSummary { JournalFailed = true };
                }
            }

            RevertSummary summary = await TransactionReverter.RevertAsync(_provider, _journal, _log, _options,
                transaction.TransactionId, _coordinator.ServiceInstanceId, transaction.Steps, cancellationToken).ConfigureAwait(false);

            if (summary.JournalFailed)
            {
                return summary;
            }

            if (reopened)
            {
                TryAppend(JournalRecordFactory.Milestone(JournalRecordType.Recovered,
                    transaction.TransactionId, _coordinator.ServiceInstanceId));
            }

            return summary;
        }

        // Only transactions with nothing left to clean up are dropped. A transaction
        // that is still on the host is never removed from the journal, whatever its
        // size: the journal is the only thing left that knows its changes are still there.
        private void TryCompact(JournalReadResult read, JournalProjection projection, RecoveryReport report)
        {
            HashSet<string> keep = new HashSet<string>(StringComparer.Ordinal);
            List<string> terminalIds = new List<string>();

            foreach (NetworkTransaction transaction in projection.Transactions)
            {
                if (transaction.MayOwnHostState || !transaction.IsTerminal)
                {
                    keep.Add(transaction.TransactionId);
                }
                else
                {
                    terminalIds.Add(transaction.TransactionId);
                }
            }

            bool tooMany = terminalIds.Count > _options.RetainedTransactionCount;
            bool tooBig = _journal.LengthBytes > _options.CompactionThresholdBytes;

            if (!tooMany && !tooBig)
            {
                return;
            }

            // The older ones go; the ones kept, and the records naming them, stay.
            for (int index = Math.Max(0, terminalIds.Count - _options.RetainedTransactionCount); index < terminalIds.Count; index++)
            {
                keep.Add(terminalIds[index]);
            }

            List<JournalRecord> retained = new List<JournalRecord>();
            foreach (JournalRecord record in read.Records)
            {
                if (record.Type == JournalRecordType.Header)
                    continue;

                if (keep.Contains(record.TransactionId))
                    retained.Add(record);
            }

            int dropped = read.Records.Count - retained.Count - 1;

            try
            {
                _journal.Compact(retained);
                report.RecordsCompacted = Math.Max(0, dropped);

                _log.Information("The network state journal was compacted", new[]
                {
                    new LogField("dropped", report.RecordsCompacted),
                    new LogField("retained", retained.Count)
                });
            }
            catch (JournalException exception)
            {
                // Keeping everything is a bigger file, not a wrong one.
                _log.Warning("The network state journal could not be compacted", new[]
                {
                    new LogField("code", exception.Code),
                    new LogField("detail", exception.Message)
                });
            }
        }

        #endregion

        #region Public Methods

        public async Task<RecoveryReport> RunAsync(CancellationToken cancellationToken)
        {
            await _pass.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                return await RunCoreAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _pass.Release();
            }
        }

        public async Task<ReleaseOutcome> ReleaseAsync(string transactionId, CancellationToken cancellationToken)
        {
            await _pass.WaitAsync(CancellationToken.None).ConfigureAwait(false);

            try
            {
                return await ReleaseCoreAsync(transactionId, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _pass.Release();
            }
        }

        /// <summary>
        /// Whether anything on the host still needs to be put back right now.
        ///
        /// A blocked coordinator answers this on its own, because the fault it was
        /// blocked by is exactly that question already asked once, and answered.
        /// Asking the journal again from here would not make the answer any better,
        /// and where the journal is the thing that failed it would make the condition
        /// impossible to try again.
        /// </summary>
        public bool NeedsAttention()
        {
            if (!_coordinator.RecoveryComplete || _coordinator.BlockedBy != ErrorCode.Success)
            {
                return true;
            }

            JournalReadResult read;
            
            try
            {
                read = _journal.Read();
            }
            catch (JournalException)
            {
                return true;
            }

            JournalProjection projection = TransactionProjection.Project(read.Records);
            
            if (projection.HasFaults)
            {
                return true;
            }

            foreach (NetworkTransaction transaction in projection.Transactions)
            {
                if (!transaction.IsTerminal)
                {
                    return true;
                }

                foreach (NetworkTransactionStep step in transaction.Steps)
                {
                    if (StillNeedsWork(step.Progress))
                        return true;
                }
            }

            return false;
        }

        internal static bool StillNeedsWork(StepProgress progress)
        {
            switch (progress)
            {
                case StepProgress.Pending:
                case StepProgress.ApplyStarted:
                case StepProgress.RevertStarted:
                case StepProgress.RevertUndetermined:
                case StepProgress.RevertFailed:
                    return true;

                default:
                    return false;
            }
        }

        private bool TryAppend(JournalRecord record)
        {
            try
            {
                _journal.Append(record);
                return true;
            }
            catch (JournalException exception)
            {
                _log.Error("A recovery record could not be made durable", new[]
                {
                    new LogField("transaction", record.TransactionId),
                    new LogField("record", record.Type),
                    new LogField("code", exception.Code)
                });

                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        private RecoveryReport Halt(RecoveryReport report, ErrorCode code, string detail, bool damaged)
        {
            report.SafeToProceed = false;
            report.FailureCode = code;
            report.Detail = detail;
            report.JournalDamaged = damaged;

            _coordinator.Block(code, detail);

            _log.Critical("Network state recovery did not reach a safe state, so no network change is allowed", new[]
            {
                new LogField("code", code),
                new LogField("detail", detail)
            });

            return report;
        }

        #endregion
    }
}
