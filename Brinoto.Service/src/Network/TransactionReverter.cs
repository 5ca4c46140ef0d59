/*
 * Takes a transaction's host changes back one step at a time for both startup recovery and
 * disconnect, walking the step list from its last index to its first. For each step that may still
 * own host state it appends a StepReverting mark, reads the current value, lets RecoveryPolicy
 * choose a decision, calls the provider's revert only when that decision needs action, reads the
 * value back, and appends a StepReverted record. Step objects are updated in place, so the
 * caller's list shows each step's progress, decision and fingerprint afterwards. A journal append
 * that fails ends the walk at once with JournalFailed set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Diagnostics.Logging;
using Brinoto.Platform.Journal;
using Brinoto.Platform.Network;

namespace Brinoto.Service.Network
{
    internal sealed class RevertSummary
    {
        #region Public Fields

        internal int Restored { get; set; }

        internal int Conflicts { get; set; }

        internal int Undetermined { get; set; }

        internal int Failures { get; set; }

        internal bool JournalFailed { get; set; }

        #endregion

        #region Public Properties

        /// <summary>
        /// Counts the steps left in doubt: unreadable ones plus failed ones, so one undetermined
        /// and two failed steps give 3. Restored steps and conflicts left alone are not included.
        /// </summary>
        internal int Unresolved
        {
            get { return Undetermined + Failures; }
        }

        #endregion
    }

    // Shared by startup recovery and disconnect, which both have to ask the same
    // question of the same step: put it back only if nothing else has changed it
    // since, and leave it alone otherwise.
    internal static class TransactionReverter
    {
        internal static async Task<RevertSummary> RevertAsync(INetworkMutationProvider provider, IJournalStore journal, Logger log,
            NetworkTransactionOptions options, string transactionId, string instanceId, IList<NetworkTransactionStep> steps,
            CancellationToken cancellationToken)
        {
            RevertSummary summary = new RevertSummary();

            // With steps [A, B, C] the order is C, B, A.
            for (int index = steps.Count - 1; index >= 0; index--)
            {
                NetworkTransactionStep step = steps[index];
                // Skipped steps get no journal record and no count in the summary.
                if (!step.MayOwnHostState)
                {
                    continue;
                }

                // Written before the revert rather than after: the host change is the
                // durable thing, so the record of trying to take it back goes down first
                // and a crash in the middle of the call is then visible to the next start
                // rather than indistinguishable from no call having happened at all.
                if (!WriteMark(journal, log, JournalRecordFactory.StepMark(JournalRecordType.StepReverting, transactionId, instanceId, step.StepId)))
                {
                    // Steps not yet reached get no mark and no count, and the counts gathered so
                    // far are discarded with this summary.
                    summary.JournalFailed = true;
                    return summary;
                }

                // Set in memory only after the mark has been appended, so the two never disagree
                // about a revert having begun.
                step.Progress = StepProgress.RevertStarted;

                // A failed, timed-out or cancelled read comes back as Unreadable rather than
                // throwing, so the policy always has a value to judge.
                NetworkStateValue observed = await ObserveQuietly(provider, step.Key, options.ObserveTimeout, cancellationToken).ConfigureAwait(false);
                RecoveryDecision decision = RecoveryPolicy.Decide(step, observed);
                ErrorCode failure = ErrorCode.Success;
                string failureDetail = string.Empty;

                if (RecoveryPolicy.RequiresAction(decision))
                {
                    try
                    {
                        await TimeBox.RunAsync(token => provider.RevertAsync(step.Key, step.Before, token),
                            options.RevertTimeout, cancellationToken).ConfigureAwait(false);
                    }
                    catch (NetworkMutationException exception)
                    {
                        // An exception that carries Success is still reported as
                        // NetworkRestoreFailed, because failure staying at Success is what the
                        // checks below take to mean the attempt worked.
                        failure = exception.Code == ErrorCode.Success ? ErrorCode.NetworkRestoreFailed : exception.Code;
                        failureDetail = exception.Message;
                        decision = RecoveryDecision.RestoreFailed;
                    }
                    catch (TimeoutException)
                    {
                        failure = ErrorCode.NetworkRecoveryTimedOut;
                        failureDetail = "The restore did not finish within its time limit.";
                        decision = RecoveryDecision.RestoreFailed;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is recorded as this step's failure instead of being
                        // rethrown. The remaining steps are still visited and marked; their reads
                        // return Unreadable, and any revert they need fails the same way.
                        failure = ErrorCode.OperationCancelled;
                        decision = RecoveryDecision.RestoreFailed;
                    }

                    // Read back after a successful attempt rather than assuming what the
                    // host now holds.
                    observed = failure == ErrorCode.Success && RecoveryPolicy.RequiresAction(decision)
                        ? await ObserveQuietly(provider, step.Key, options.ObserveTimeout, cancellationToken).ConfigureAwait(false)
                        : observed;

                    // A value read back that does not match Before turns an apparently successful
                    // call into a failure; after a failed call, the value read before the attempt
                    // is kept.
                    if (failure == ErrorCode.Success && RecoveryPolicy.RequiresAction(decision)
                        && !observed.Matches(step.Before))
                    {
                        failure = ErrorCode.NetworkRestoreFailed;
                        failureDetail = "The setting read back after the restore did not match its earlier value.";
                        decision = RecoveryDecision.RestoreFailed;
                    }
                }

                // Records the decision, the fingerprint of the last value seen and any failure
                // code. If this append fails, the step keeps its RevertStarted progress and no
                // decision in memory.
                if (!WriteMark(journal, log, JournalRecordFactory.StepReverted(transactionId, instanceId, step.StepId, decision,
                    observed.Fingerprint, failure)))
                {
                    summary.JournalFailed = true;
                    return summary;
                }

                step.Decision = decision;
                step.ObservedFingerprint = observed.Fingerprint;
                Record(summary, step, decision, failure, failureDetail, log, transactionId);
            }

            return summary;
        }

        private static void Record(RevertSummary summary, NetworkTransactionStep step, RecoveryDecision decision,
            ErrorCode failure, string failureDetail, Logger log, string transactionId)
        {
            // A failure code overrides the decision: a NeedsRestore step whose restore times out
            // ends with decision RestoreFailed, failure NetworkRecoveryTimedOut, progress
            // RevertFailed and one more in Failures.
            if (failure != ErrorCode.Success)
            {
                step.Progress = StepProgress.RevertFailed;
                summary.Failures++;

                log.Error("A network change could not be put back", new[]
                {
                    new LogField("transaction", transactionId), new LogField("step", step.StepId), new LogField("state", step.Key.Kind),
                    new LogField("code", failure), new LogField("detail", failureDetail)
                });

                return;
            }

            switch (decision)
            {
                // Both decisions are counted together in Restored and marked Reverted.
                case RecoveryDecision.NeedsRestore:
                case RecoveryDecision.AlreadyRestored:
                    step.Progress = StepProgress.Reverted;
                    summary.Restored++;
                    log.Information("A network change was put back", new[] { new LogField("transaction", transactionId), new LogField("step", step.StepId),
                        new LogField("state", step.Key.Kind), new LogField("decision", decision) });
                    break;

                // A conflict is counted apart from Unresolved, so a setting left alone does not
                // keep the transaction in doubt.
                case RecoveryDecision.Conflict:
                    step.Progress = StepProgress.RevertConflict;
                    summary.Conflicts++;
                    log.Warning("A network setting was changed outside Brinoto and was left alone", new[]
                    {
                        new LogField("transaction", transactionId), new LogField("step", step.StepId), new LogField("state", step.Key.Kind)
                    });
                    break;

                default:
                    // Left as it is rather than being counted as a restore. A setting
                    // that could not be read is not one that has been put back, and
                    // pretending it was would let a future attempt believe otherwise.
                    step.Progress = StepProgress.RevertUndetermined;
                    // Feeds Unresolved, so this step keeps its transaction counted as not yet put
                    // back.
                    summary.Undetermined++;
                    log.Warning("A network setting could not be read, so nothing was overwritten", new[]
                    {
                        new LogField("transaction", transactionId), new LogField("step", step.StepId), new LogField("state", step.Key.Kind)
                    });
                    break;
            }
        }

        /// <summary>
        /// Only provider errors, timeouts and cancellation are turned into Unreadable; any other
        /// exception escapes from RevertAsync.
        /// </summary>
        private static async Task<NetworkStateValue> ObserveQuietly(INetworkMutationProvider provider, NetworkStateKey key,
            TimeSpan timeout, CancellationToken cancellationToken)
        {
            try
            {
                return await TimeBox.RunAsync(token => provider.ObserveAsync(key, token), timeout, cancellationToken).ConfigureAwait(false);
            }
            catch (NetworkMutationException)
            {
                return NetworkStateValue.Unreadable();
            }
            catch (TimeoutException)
            {
                return NetworkStateValue.Unreadable();
            }
            catch (OperationCanceledException)
            {
                return NetworkStateValue.Unreadable();
            }
        }

        /// <summary>
        /// Returns false on a JournalException, which is logged, or on a disposed journal, which is
        /// not; any other exception propagates to the caller.
        /// </summary>
        private static bool WriteMark(IJournalStore journal, Logger log, JournalRecord record)
        {
            try
            {
                journal.Append(record);
                return true;
            }
            catch (JournalException exception)
            {
                log.Error("The journal stopped accepting records during a revert", new[]
                {
                    new LogField("transaction", record.TransactionId), new LogField("record", record.Type), new LogField("code", exception.Code)
                });

                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }
}
