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
    /// Carries one network change from planned to proved, and guarantees that neither a crash nor a
    /// provider fault can leave the machine half-changed afterwards.
    ///
    /// Serialisation is two locks in a fixed order: the in-process gate is taken first, then the
    /// cross-process file lock.
    ///
    /// No method here decides restart policy. A failed transaction is reported through TransactionResult
    /// and, when the host state is unknown, through blocking new transactions until recovery has passed.
    /// </summary>
    public sealed class NetworkTransactionCoordinator : IDisposable
    {
        /// <summary>
        /// Every transaction in this instance goes through this journal. Its directory also roots
        /// the cross-process lock file, so two coordinators on one journal contend for one lock.
        /// </summary>
        private readonly IJournalStore _journal;
        private readonly INetworkMutationProvider _provider;
        private readonly Logger _log;
        private readonly NetworkTransactionOptions _options;
        private readonly string _instanceId;
        private readonly string _lockRoot;
        /// <summary>
        /// Transaction ids come from here. A test factory must return distinct ids, because journal
        /// records are grouped only by this id.
        /// </summary>
        private readonly Func<string> _newTransactionId;
        /// <summary>
        /// This is the in-process gate and it admits one transaction at a time. It is always taken
        /// before the file lock and released after it, and reversing that order could deadlock
        /// against another process.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private readonly object _blockLock = new object();

        /// <summary>
        /// This is an int rather than a bool so it can go through Volatile.Read/Write. It only ever
        /// moves from 0 to 1.
        /// </summary>
        private int _recoveryComplete;
        private ErrorCode _blockedBy;
        private string _blockedDetail = string.Empty;
        private bool _disposed;

        public NetworkTransactionCoordinator(
            IJournalStore journal,
            INetworkMutationProvider provider,
            Logger log,
            NetworkTransactionOptions options,
            string serviceInstanceId,
            Func<string> transactionIdFactory = null)
        {
            if (journal == null) throw new ArgumentNullException("journal");
            if (provider == null) throw new ArgumentNullException("provider");
            if (log == null) throw new ArgumentNullException("log");

            _journal = journal;
            _provider = provider;
            _log = log.ForCategory("netstate");
            _options = options ?? new NetworkTransactionOptions();
            // An empty instance id gets a fresh random one. Lock holders and journal records stay
            // attributable even then, but they cannot be matched across restarts.
            _instanceId = string.IsNullOrEmpty(serviceInstanceId) ? Guid.NewGuid().ToString("N") : serviceInstanceId;
            _newTransactionId = transactionIdFactory ?? delegate { return Guid.NewGuid().ToString("N"); };
            _blockedBy = ErrorCode.Success;

            string directory = System.IO.Path.GetDirectoryName(journal.FilePath);
            // A journal path with no directory part, such as a bare file name, puts the lock in
            // the working directory.
            _lockRoot = string.IsNullOrEmpty(directory) ? "." : directory;
        }

        public IJournalStore Journal
        {
            get { return _journal; }
        }

        public string ServiceInstanceId
        {
            get { return _instanceId; }
        }

        public bool RecoveryComplete
        {
            get { return Volatile.Read(ref _recoveryComplete) != 0; }
        }

        /// <summary>
        /// This is one-way, and nothing here resets it. Until it is called, every ExecuteAsync is
        /// refused with NetRecoveryUnresolved.
        /// </summary>
        public void MarkRecoveryComplete()
        {
            Volatile.Write(ref _recoveryComplete, 1);
        }

        /// <summary>
        /// Refuse all new network changes until recovery has passed. Called when the host cannot be
        /// proved to be in a state it knows about.
        /// </summary>
        public void Block(ErrorCode code, string detail)
        {
            lock (_blockLock)
            {
                _blockedBy = code;
                _blockedDetail = detail ?? string.Empty;
            }
            // The log takes the raw detail, which may be null. The stored copy is normalised to
            // empty.
            _log.Error("Network transactions are blocked until recovery succeeds",
                new LogField("code", code), new LogField("detail", detail));
        }

        /// <summary>
        /// This clears any block, whatever code set it. A caller should only unblock after recovery
        /// has proved the host state.
        /// </summary>
        public void Unblock()
        {
            lock (_blockLock)
            {
                _blockedBy = ErrorCode.Success;
                _blockedDetail = string.Empty;
            }
        }

        public ErrorCode BlockedBy
        {
            get { lock (_blockLock) { return _blockedBy; } }
        }

        private string BlockedDetail
        {
            get { lock (_blockLock) { return _blockedDetail; } }
        }

        /// <summary>
        /// Run one plan to completion or to a safe rollback.
        /// </summary>
        public async Task<TransactionResult> ExecuteAsync(NetworkChangePlan plan, CancellationToken cancellationToken)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            if (_disposed) throw new ObjectDisposedException("NetworkTransactionCoordinator");

            // The recovery and block checks run before any lock is taken, so a refused request
            // never waits. A block set while this call waits on the gate is not seen by it.
            if (!RecoveryComplete)
            {
                return Refuse(ErrorCode.NetRecoveryUnresolved,
                    "Startup recovery has not finished, so no new network change may be started.");
            }

            ErrorCode blocked = BlockedBy;
            if (blocked != ErrorCode.Success)
            {
                return Refuse(blocked, BlockedDetail);
            }

            TransactionLock crossLock = null;
            string holder = string.Empty;
            try
            {
                // WaitAsync returns false on timeout and throws on cancellation. Both cases are
                // refused without touching the journal.
                if (!await _gate.WaitAsync(_options.LockTimeout, cancellationToken).ConfigureAwait(false))
                {
                    return Refuse(ErrorCode.NetTransactionInFlight,
                        "Another network transaction is already running in this service.");
                }
            }
            catch (OperationCanceledException)
            {
                return Refuse(ErrorCode.OperationCancelled,
                    "The request was cancelled while waiting for the network transaction lock.");
            }

            // From here the gate is held, and the finally below releases it on every path,
            // including a failed file lock.
            try
            {
                // A timeout of 30 s means each of the gate and the file lock may wait up to 30 s,
                // so a caller can wait about 60 s in total.
                if (!TransactionLock.TryAcquire(_lockRoot, _instanceId, _options.LockTimeout, out crossLock, out holder))
                {
                    return Refuse(ErrorCode.NetTransactionInFlight,
                        "Another process holds the network transaction lock: " + (holder ?? "unknown holder"));
                }

                return await RunAsync(plan, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The file lock is released before the gate, which is the reverse of the order
                // they were taken in.
                if (crossLock != null) crossLock.Dispose();
                _gate.Release();
            }
        }

        public void Dispose()
        {
            // This does not wait for a transaction in flight. A running ExecuteAsync would then
            // call Release on a disposed semaphore.
            _disposed = true;
            _gate.Dispose();
        }

        // ---- the transaction itself ---------------------------------------------------------

        private async Task<TransactionResult> RunAsync(NetworkChangePlan plan, CancellationToken cancellationToken)
        {
            // Ids are drawn only once the locks are held. A refused call therefore leaves no id
            // and returns an empty TransactionId.
            string transactionId = _newTransactionId();
            var result = new TransactionResult(transactionId, TransactionState.Unknown);

            _log.Information("Network transaction opening",
                new LogField("transaction", transactionId), new LogField("kind", plan.Kind), new LogField("steps", plan.Steps.Count));

            // 1. Open the transaction in the journal before anything is observed or applied. A crash from
            //    here on is recovered rather than guessed at.
            if (!TryAppend(JournalRecordFactory.Created(transactionId, plan.Kind, _instanceId), result))
            {
                return result;
            }
            // From here on, every exit leaves a terminal record, or else a block when the journal
            // cannot take one.
            result.State = TransactionState.Prepared;

            // 2. Capture the value about to be overwritten, for every step, before writing any of them.
            //    A step whose prior state cannot be read cannot be undone, so it is not a step that may
            //    be attempted.
            var steps = new List<NetworkTransactionStep>();
            // Every prior state is read before anything is written. An unsupported or unreadable
            // step therefore abandons the whole plan with the host untouched.
            foreach (PlannedNetworkStep planned in plan.Steps)
            {
                if (!_provider.Supports(planned.Key.Kind))
                {
                    return await AbandonAsync(transactionId, result, steps,
                        ErrorCode.NetProviderUnsupported,
                        "No provider in this build can change " + planned.Key.Kind + ".").ConfigureAwait(false);
                }

                NetworkStateValue before;
                try
                {
                    before = await Observe(planned.Key, _options.ObserveTimeout, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return await AbandonAsync(transactionId, result, steps,
                        ErrorCode.OperationCancelled,
                        "Cancelled while capturing prior state. Nothing was changed.").ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    return await AbandonAsync(transactionId, result, steps,
                        ErrorCode.OperationTimedOut,
                        "Timed out reading prior state. Nothing was changed.").ConfigureAwait(false);
                }
                catch (NetworkMutationException nme)
                {
                    return await AbandonAsync(transactionId, result, steps, nme.Code, nme.Message).ConfigureAwait(false);
                }

                if (before.IsUnreadable)
                {
                    return await AbandonAsync(transactionId, result, steps,
                        ErrorCode.NetOwnershipUnproven,
                        "The state this step would overwrite could not be read, so there would be no way back from it.").ConfigureAwait(false);
                }

                // The IntentRecorded record below is what recovery reverses from. The before values
                // captured here must be complete, because no later read replaces them.
                steps.Add(new NetworkTransactionStep(planned.StepId, planned.Key, planned.Operation, before, planned.Desired));
            }

            // 3. Persist the prior state for every step before crossing any change point.
            if (!TryAppend(JournalRecordFactory.Intent(transactionId, _instanceId, steps), result))
            {
                return result;
            }

            // 4. The last point at which cancellation is honoured and nothing has changed. After this the
            //    transaction is committed to either proving or undoing the change.
            if (!TryAppend(JournalRecordFactory.Milestone(JournalRecordType.Prepared, transactionId, _instanceId), result))
            {
                return result;
            }
            result.State = TransactionState.Applying;

            // Cancellation is checked only after Prepared is durable. Abandoning here is
            // still correct because no step has started.
            if (cancellationToken.IsCancellationRequested)
            {
                return await AbandonAsync(transactionId, result, steps,
                    ErrorCode.OperationCancelled, "Cancelled before any change was applied.").ConfigureAwait(false);
            }

            // 5. Apply, after each observing what really happened.
            ApplyOutcome applied = await ApplyAllAsync(transactionId, result, steps, plan.StepStarted, cancellationToken).ConfigureAwait(false);

            if (applied.JournalFailed)
            {
                // The journal died mid-apply. The state on disk ends at the last durable record, and
                // recovery reverses everything applied after it. Nothing here can do better than say so.
                Fill(result, steps);
                result.State = TransactionState.Failed;
                result.RequiresRecovery = true;
                result.FailureCode = applied.Code;
                result.Detail = applied.Detail;
                Block(applied.Code, applied.Detail);
                return result;
            }

            if (!applied.Succeeded)
            {
                // Applying failed part-way. Reverse what this transaction did before returning.
                return await RollBackAsync(transactionId, result, steps, applied.Code, applied.Detail, CancellationToken.None).ConfigureAwait(false);
            }

            if (!TryAppend(JournalRecordFactory.Milestone(JournalRecordType.Applied, transactionId, _instanceId), result))
            {
                // Every step was applied, but without the Applied record recovery will reverse
                // them. HostStateChanged is true until then.
                Fill(result, steps);
                result.RequiresRecovery = true;
                result.HostStateChanged = true;
                Block(result.FailureCode, result.Detail);
                return result;
            }
            result.State = TransactionState.Applied;

            // 6. Prove it. Only a plan that declared a verification can have proof withheld from it; an
            //    undeclared one is treated as proved.
            if (!TryAppend(JournalRecordFactory.Milestone(JournalRecordType.Verifying, transactionId, _instanceId), result))
            {
                Fill(result, steps);
                result.RequiresRecovery = true;
                result.HostStateChanged = true;
                Block(result.FailureCode, result.Detail);
                return result;
            }
            result.State = TransactionState.Verifying;

            string verificationDetail = string.Empty;
            ErrorCode verificationCode = ErrorCode.Success;
            bool proved;
            try
            {
                proved = await VerifyAsync(plan, cancellationToken).ConfigureAwait(false);
                if (!proved)
                {
                    verificationCode = ErrorCode.NetVerificationFailed;
                    verificationDetail = "The change was applied but could not be proved to work.";
                }
            }
            catch (OperationCanceledException)
            {
                proved = false;
                verificationCode = ErrorCode.OperationCancelled;
                verificationDetail = "Cancelled during verification.";
            }
            catch (TimeoutException)
            {
                proved = false;
                verificationCode = ErrorCode.OperationTimedOut;
                verificationDetail = "Verification did not finish in time.";
            }
            catch (Exception ex)
            {
                proved = false;
                verificationCode = ErrorCode.NetVerificationFailed;
                verificationDetail = "Verification could not be completed: " + ex.Message;
            }

            // A success that races with cancellation is rolled back. Only a transaction that was
            // proved and still wanted is committed.
            if (proved && cancellationToken.IsCancellationRequested)
            {
                // Verification succeeded, but cancellation has now arrived. The transaction is still
                // reversible from the last durable record, and nobody asked for this to endure.
                proved = false;
                verificationCode = ErrorCode.OperationCancelled;
                verificationDetail = "Cancelled after the change was applied.";
            }

            if (!proved)
            {
                return await RollBackAsync(transactionId, result, steps, verificationCode, verificationDetail, CancellationToken.None).ConfigureAwait(false);
            }

            // Committed is the only record that makes the change permanent. The state is set only
            // after it is durable.
            if (!TryAppend(JournalRecordFactory.Milestone(JournalRecordType.Committed, transactionId, _instanceId), result))
            {
                // The change is in effect but not recorded as proved, so recovery reverses it; say so
                // rather than claiming success.
                Fill(result, steps);
                result.RequiresRecovery = true;
                result.HostStateChanged = true;
                Block(result.FailureCode, result.Detail);
                return result;
            }

            result.State = TransactionState.Committed;
            result.HostStateChanged = true;
            Fill(result, steps);

            _log.Information("Network transaction committed",
                new LogField("transaction", transactionId), new LogField("steps", steps.Count));
            return result;
        }

        private async Task<ApplyOutcome> ApplyAllAsync(string transactionId, TransactionResult result,
            IList<NetworkTransactionStep> steps, Action<string> stepStarted, CancellationToken cancellationToken)
        {
            for (int i = 0; i < steps.Count; i++)
            {
                NetworkTransactionStep step = steps[i];

                if (stepStarted != null)
                {
                    try { stepStarted(step.StepId); }
                    catch (Exception ex)
                    {
                        _log.Warning("A transaction progress subscriber threw",
                            new LogField("step", step.StepId), new LogField("detail", ex.Message));
                    }
                }

                // StepApplying is made durable before the provider call. A crash mid-apply then
                // leaves a record saying this step may have changed.
                if (!TryAppend(JournalRecordFactory.StepMark(JournalRecordType.StepApplying, transactionId, _instanceId, step.StepId), result))
                {
                    return ApplyOutcome.JournalDead(result.FailureCode, result.Detail);
                }
                step.Progress = StepProgress.ApplyStarted;

                try
                {
                    await Apply(step, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation and timeout do not write StepFailed, because the outcome is
                    // unknown. The step stays ApplyStarted, so the reverter treats it as possibly
                    // applied.
                    return ApplyOutcome.Failed(ErrorCode.OperationCancelled,
                        "Cancelled while applying a change; its outcome is unknown.");
                }
                catch (TimeoutException)
                {
                    return ApplyOutcome.Failed(ErrorCode.OperationTimedOut,
                        "A change did not finish in time; its outcome is unknown.");
                }
                catch (NetworkMutationException nme)
                {
                    JournalRecord failed = JournalRecordFactory.Failure(JournalRecordType.StepFailed, transactionId, _instanceId,
                            nme.Code, new JournalNote("step", step.StepId));
                    failed.StepId = step.StepId;
                    if (!TryAppend(failed, result))
                    {
                        return ApplyOutcome.JournalDead(result.FailureCode, result.Detail);
                    }
                    // StepFailed is written only when the provider reports a definite failure.
                    step.Progress = StepProgress.ApplyFailed;
                    return ApplyOutcome.Failed(nme.Code, nme.Message);
                }

                // The step must be observed as really having taken, before it is allowed to be journalled
                // as applied: a provider is free to ignore desired state without throwing.
                NetworkStateValue observed;
                try
                {
                    observed = await Observe(step.Key, _options.ObserveTimeout, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsObservationFailure(ex))
                {
                    observed = NetworkStateValue.Unreadable();
                }

                // The step stays Started here, so the reverter treats it as possibly applied.
                if (!observed.Matches(step.After))
                {
                    return ApplyOutcome.Failed(ErrorCode.NetVerificationFailed,
                        "A change was applied but was not observed to have taken effect.");
                }

                if (!TryAppend(JournalRecordFactory.StepApplied(transactionId, _instanceId, step.StepId, observed.Fingerprint), result))
                {
                    return ApplyOutcome.JournalDead(result.FailureCode, result.Detail);
                }
                step.Progress = StepProgress.Applied;
                step.ObservedFingerprint = observed.Fingerprint;
            }

            return ApplyOutcome.Ok();
        }

        private async Task<TransactionResult> RollBackAsync(string transactionId, TransactionResult result,
            IList<NetworkTransactionStep> steps, ErrorCode cause, string detail, CancellationToken cancellationToken)
        {
            _log.Warning("Rolling a network transaction back",
                new LogField("transaction", transactionId), new LogField("cause", cause));

            if (!TryAppend(JournalRecordFactory.Milestone(JournalRecordType.RollbackStarted, transactionId, _instanceId), result))
            {
                // Without a rollback start marker there is no durable answer to "was this undone", so
                // the undoing is left to recovery.
                Fill(result, steps);
                result.RequiresRecovery = true;
                // The step progress decides whether the host may have changed, so a failure before
                // any step began reports no change.
                result.HostStateChanged = AnyStepOwnsHostState(steps);
                Block(result.FailureCode, result.Detail);
                return result;
            }

            result.State = TransactionState.RollingBack;
            RevertSummary summary = await TransactionReverter.RevertAsync(_provider, _journal, _log, _options,
                transactionId, _instanceId, steps, cancellationToken).ConfigureAwait(false);

            Fill(result, steps);
            result.FailureCode = cause;
            result.Detail = detail;
            result.HadConflict = summary.Conflicts > 0;
            result.HostStateChanged = AnyStepOwnsHostState(steps);

            if (summary.JournalFailed)
            {
                result.RequiresRecovery = true;
                Block(ErrorCode.JrnPersistenceFailed, "The journal failed during a rollback.");
                return result;
            }

            if (summary.Unresolved > 0)
            {
                // The result of this append is ignored. The block and RecoveryRequired state below
                // hold either way.
                TryAppend(JournalRecordFactory.Failure(JournalRecordType.RecoveryRequired, transactionId, _instanceId,
                    ErrorCode.NetRollbackFailed, new JournalNote("unresolved", summary.Unresolved.ToString(CultureInfo.InvariantCulture))), result);
                result.State = TransactionState.RecoveryRequired;
                result.RequiresRecovery = true;
                Block(ErrorCode.NetRollbackFailed, "A change could not be put back and needs recovery.");
                return result;
            }

            if (TryAppend(JournalRecordFactory.Milestone(JournalRecordType.RolledBack, transactionId, _instanceId), result))
            {
                result.State = TransactionState.RolledBack;
            }
            else
            {
                // Everything was reverted, but without RolledBack recovery will examine
                // this transaction again. The state stays RollingBack.
                result.RequiresRecovery = true;
            }
            result.FailureCode = cause;
            result.Detail = detail;
            return result;
        }

        private async Task<TransactionResult> AbandonAsync(string transactionId, TransactionResult result,
            IList<NetworkTransactionStep> steps, ErrorCode code, string detail)
        {
            // A failed Abandoned append is not escalated. No change point was crossed, so recovery
            // has nothing to reverse.
            TryAppend(JournalRecordFactory.Failure(JournalRecordType.Abandoned, transactionId, _instanceId,
                code, new JournalNote("reason", Summarise(detail))), result);

            result.State = TransactionState.Abandoned;
            result.FailureCode = code;
            result.Detail = detail;
            result.HostStateChanged = false;
            Fill(result, steps);

            _log.Warning("Network transaction abandoned without changing anything",
                new LogField("transaction", transactionId), new LogField("code", code), new LogField("detail", detail));
            // Task.FromResult keeps the async signature. No awaiting actually happens in this
            // method.
            return await Task.FromResult(result).ConfigureAwait(false);
        }

        private async Task<bool> VerifyAsync(NetworkChangePlan plan, CancellationToken cancellationToken)
        {
            Func<CancellationToken, Task<bool>> check = plan.Verification;
            if (check == null)
            {
                // A plan with no verification is treated as proved.
                return true;
            }
            return await TimeBox.RunAsync(check, _options.VerificationTimeout, cancellationToken).ConfigureAwait(false);
        }

        private Task<NetworkStateValue> Observe(NetworkStateKey key, TimeSpan timeout, CancellationToken cancellationToken)
        {
            return TimeBox.RunAsync(token => _provider.ObserveAsync(key, token), timeout, cancellationToken);
        }

        private Task Apply(NetworkTransactionStep step, CancellationToken cancellationToken)
        {
            return TimeBox.RunAsync(token => _provider.ApplyAsync(step.Key, step.After, token), _options.ApplyTimeout, cancellationToken);
        }

        /// <summary>
        /// Write one record and keep the result describing the last thing that went wrong. A failed
        /// append means the caller must stop: the moment a record cannot be proved to exist, the change
        /// it would have described cannot be proved to have happened either.
        /// </summary>
        private bool TryAppend(JournalRecord record, TransactionResult result)
        {
            try
            {
                _journal.Append(record);
                return true;
            }
            catch (JournalException je)
            {
                // The result keeps only the latest failure. Later appends that fail overwrite
                // earlier codes.
                result.FailureCode = je.Code;
                result.Detail = je.Message;
                _log.Error("A network state journal record could not be made durable",
                    new LogField("transaction", record.TransactionId), new LogField("record", record.Type),
                    new LogField("code", je.Code), new LogField("detail", je.Message));
                return false;
            }
            catch (ObjectDisposedException ode)
            {
                result.FailureCode = ErrorCode.JrnUnavailable;
                result.Detail = ode.Message;
                return false;
            }
        }

        private static bool IsObservationFailure(Exception ex)
        {
            return ex is TimeoutException || ex is OperationCanceledException || ex is NetworkMutationException;
        }

        private static bool AnyStepOwnsHostState(IList<NetworkTransactionStep> steps)
        {
            for (int i = 0; i < steps.Count; i++)
            {
                if (steps[i].MayOwnHostState)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Fill(TransactionResult result, IList<NetworkTransactionStep> steps)
        {
            result.Steps.Clear();
            for (int i = 0; i < steps.Count; i++)
            {
                result.Steps.Add(new TransactionStepOutcome(steps[i].StepId, steps[i].Key.Kind, steps[i].Progress, steps[i].Decision));
            }
        }

        private TransactionResult Refuse(ErrorCode code, string detail)
        {
            var result = new TransactionResult(string.Empty, TransactionState.Unknown);
            result.FailureCode = code;
            result.Detail = detail;
            result.HostStateChanged = false;
            // Only the recovery refusal asks for recovery. Lock, block and cancel refusals do not.
            result.RequiresRecovery = code == ErrorCode.NetRecoveryUnresolved;

            _log.Warning("A network change was refused before anything was journalled",
                new LogField("code", code), new LogField("detail", detail));
            return result;
        }

        private static string Summarise(string detail)
        {
            if (string.IsNullOrEmpty(detail))
            {
                return "unspecified";
            }
            // The reason note is capped at 180 characters to bound the size of the record. A
            // 300-character detail keeps its first 180.
            return detail.Length <= 180 ? detail : detail.Substring(0, 180);
        }

        /// <summary>
        /// JournalFailed takes precedence over Succeeded. A dead journal means recovery, not an
        /// in-process rollback.
        /// </summary>
        private struct ApplyOutcome
        {
            public bool Succeeded;
            public bool JournalFailed;
            public ErrorCode Code;
            public string Detail;

            public static ApplyOutcome Ok()
            {
                return new ApplyOutcome { Succeeded = true, Code = ErrorCode.Success, Detail = string.Empty };
            }

            public static ApplyOutcome Failed(ErrorCode code, string detail)
            {
                return new ApplyOutcome { Succeeded = false, Code = code, Detail = detail };
            }

            public static ApplyOutcome JournalDead(ErrorCode code, string detail)
            {
                return new ApplyOutcome { Succeeded = false, JournalFailed = true, Code = code, Detail = detail };
            }
        }
    }

    /// <summary>Tunables for a transaction. Defaults are deliberately comfortable.</summary>
    public sealed class NetworkTransactionOptions
    {
        public NetworkTransactionOptions()
        {
            ObserveTimeout = TimeSpan.FromSeconds(5);
            ApplyTimeout = TimeSpan.FromSeconds(15);
            RevertTimeout = TimeSpan.FromSeconds(20);
            VerificationTimeout = TimeSpan.FromSeconds(30);
            LockTimeout = TimeSpan.FromSeconds(30);
            RetainedTransactionCount = 50;
            // 2 × 1024 × 1024 = 2,097,152 bytes.
            CompactionThresholdBytes = 2L * 1024 * 1024;
        }

        public TimeSpan ObserveTimeout { get; set; }
        public TimeSpan ApplyTimeout { get; set; }
        public TimeSpan RevertTimeout { get; set; }
        public TimeSpan VerificationTimeout { get; set; }
        public TimeSpan LockTimeout { get; set; }
        public int RetainedTransactionCount { get; set; }
        public long CompactionThresholdBytes { get; set; }

        public static NetworkTransactionOptions CreateForTests()
        {
            return new NetworkTransactionOptions
            {
                ObserveTimeout = TimeSpan.FromMilliseconds(500),
                ApplyTimeout = TimeSpan.FromMilliseconds(500),
                RevertTimeout = TimeSpan.FromMilliseconds(500),
                VerificationTimeout = TimeSpan.FromMilliseconds(500),
                LockTimeout = TimeSpan.FromMilliseconds(250),
                RetainedTransactionCount = 5,
                CompactionThresholdBytes = 64 * 1024
            };
        }
    }
}
