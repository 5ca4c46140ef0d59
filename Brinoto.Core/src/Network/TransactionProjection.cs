using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brinoto.Core.Network
{
    /// <summary>
    /// Projects an ordered sequence of journal records into the transactions they describe.
    /// Reading a journal is the harder half of the work: a pull spans two processes and three
    /// layers, so its truth is scattered across many small records that have to be folded back
    /// together in order. The projection a reader receives must describe that one truth - a
    /// transaction with status, state, progress and captured network state - without making the
    /// callers fold records themselves, because a record they fold wrongly is exactly the record a
    /// crash makes partial.
    ///
    /// A record that does not fit is never dropped without trace. It is named on the projection,
    /// because a quietly unreadable window is not a safe window.
    /// </summary>
    public static class TransactionProjection
    {
        public static JournalProjection Project(IEnumerable<JournalRecord> records)
        {
            if (records == null)
            {
                throw new ArgumentNullException("records");
            }

            var result = new JournalProjection();
            var byId = new Dictionary<string, NetworkTransaction>(StringComparer.Ordinal);
            long previousSequence = -1;

            foreach (JournalRecord record in records)
            {
                if (record == null)
                {
                    result.AddFault("A null journal record was read.");
                    continue;
                }

                // A record at or below the previous sequence is reported but still folded; the
                // check only compares with the record just before it, so after 5, 3, 4 only the
                // step to 3 is a fault.
                if (record.Sequence <= previousSequence)
                {
                    result.AddFault(string.Format(
                        CultureInfo.InvariantCulture,
                        "Journal sequence {0} does not follow {1}.",
                        record.Sequence,
                        previousSequence));
                }
                previousSequence = record.Sequence;

                // Kept as a maximum rather than the last value, because an out-of-order record can
                // leave the last sequence lower than one already read.
                result.HighestSequence = Math.Max(result.HighestSequence, record.Sequence);

                // A header carries no transaction. A later header overwrites the schema version
                // and generation from an earlier one.
                if (record.Type == JournalRecordType.Header)
                {
                    result.SchemaVersion = record.SchemaVersion;
                    result.Generation = record.Generation;
                    continue;
                }

                if (record.Type == JournalRecordType.Unknown)
                {
                    result.AddFault(string.Format(
                        CultureInfo.InvariantCulture,
                        "Journal record {0} has an unknown type.",
                        record.Sequence));
                    continue;
                }

                // Every record past this point must name a transaction; without one there is
                // nothing to fold it into.
                if (string.IsNullOrEmpty(record.TransactionId))
                {
                    result.AddFault(string.Format(
                        CultureInfo.InvariantCulture,
                        "Journal record {0} names no transaction.",
                        record.Sequence));
                    continue;
                }

                NetworkTransaction transaction;
                // The first record for an identifier must be its creation. Anything else is
                // reported and dropped, so no transaction ever exists without a creation record
                // behind it.
                if (!byId.TryGetValue(record.TransactionId, out transaction))
                {
                    if (record.Type != JournalRecordType.TransactionCreated)
                    {
                        result.AddFault(string.Format(
                            CultureInfo.InvariantCulture,
                            "Journal record {0} continues a transaction that was never created.",
                            record.Sequence));
                        continue;
                    }

                    // FirstSequence is set once, here. LastSequence and UpdatedAtUtc below move
                    // with every record folded.
                    transaction = new NetworkTransaction(record.TransactionId);
                    transaction.FirstSequence = record.Sequence;
                    byId.Add(record.TransactionId, transaction);
                    result.Add(transaction);
                }
                else if (record.Type == JournalRecordType.TransactionCreated)
                {
                    // Creation is a first write. A duplicate is recorded as a fault rather
                    // than folded, because re-folding a creation would move a transaction's
                    // state backwards behind anyone reading it.
                    result.AddFault(string.Format(
                        CultureInfo.InvariantCulture,
                        "Transaction {0} is created twice; the duplicate at sequence {1} was ignored.",
                        Abbreviate(record.TransactionId),
                        record.Sequence));
                    continue;
                }

                // These are updated before Apply, so a record that Apply rejects as a fault still
                // counts as the transaction's latest.
                transaction.LastSequence = record.Sequence;
                transaction.UpdatedAtUtc = record.TimestampUtc;
                Apply(result, transaction, record);
            }

            return result;
        }

        private static void Apply(JournalProjection result, NetworkTransaction transaction, JournalRecord record)
        {
            switch (record.Type)
            {
                case JournalRecordType.TransactionCreated:
                    transaction.SchemaVersion = record.SchemaVersion;
                    transaction.Kind = record.Kind;
                    transaction.ServiceInstanceId = record.ServiceInstanceId;
                    transaction.CreatedAtUtc = record.TimestampUtc;
                    // State is moved only through MoveTo, because the legal set there is the
                    // only statement of what the state machine permits.
                    MoveTo(result, transaction, TransactionState.Created, record);
                    break;

                case JournalRecordType.IntentRecorded:
                    LoadSteps(result, transaction, record);
                    break;

                case JournalRecordType.Prepared:
                    MoveTo(result, transaction, TransactionState.Prepared, record);
                    break;

                case JournalRecordType.StepApplying:
                    // Only the first StepApplying moves the state. Later steps find it already
                    // Applying, and Applying to Applying is not in the legal set.
                    if (transaction.State != TransactionState.Applying)
                    {
                        MoveTo(result, transaction, TransactionState.Applying, record);
                    }
                    SetProgress(result, transaction, record, StepProgress.ApplyStarted);
                    break;

                case JournalRecordType.StepApplied:
                    SetProgress(result, transaction, record, StepProgress.Applied);
                    break;

                case JournalRecordType.StepFailed:
                    SetProgress(result, transaction, record, StepProgress.ApplyFailed);
                    // Only the step's progress and the transaction's failure code change; the
                    // transaction's state stays where it was.
                    transaction.FailureCode = record.FailureCode;
                    CopyNotes(record, transaction);
                    break;

                case JournalRecordType.Applied:
                    MoveTo(result, transaction, TransactionState.Applied, record);
                    break;

                case JournalRecordType.Verifying:
                    MoveTo(result, transaction, TransactionState.Verifying, record);
                    break;

                case JournalRecordType.Committed:
                    MoveTo(result, transaction, TransactionState.Committed, record);
                    break;

                case JournalRecordType.RollbackStarted:
                    MoveTo(result, transaction, TransactionState.RollingBack, record);
                    break;

                case JournalRecordType.StepReverting:
                    SetProgress(result, transaction, record, StepProgress.RevertStarted);
                    break;

                case JournalRecordType.StepReverted:
                    // The decision on the revert record sets the step's final progress. See
                    // ProgressFor for how each decision maps.
                    SetProgress(result, transaction, record, ProgressFor(record.Decision));
                    break;

                case JournalRecordType.RolledBack:
                    MoveTo(result, transaction, TransactionState.RolledBack, record);
                    break;

                case JournalRecordType.RecoveryRequired:
                    MoveTo(result, transaction, TransactionState.RecoveryRequired, record);
                    // A RecoveryRequired record with no failure code keeps any earlier code and
                    // notes, rather than clearing them.
                    if (record.FailureCode != Brinoto.Core.Errors.ErrorCode.None)
                    {
                        transaction.FailureCode = record.FailureCode;
                        CopyNotes(record, transaction);
                    }
                    break;

                case JournalRecordType.RecoveryStarted:
                    MoveTo(result, transaction, TransactionState.Recovering, record);
                    break;

                case JournalRecordType.Recovered:
                    MoveTo(result, transaction, TransactionState.Recovered, record);
                    break;

                case JournalRecordType.Failed:
                    // The failure code and notes are taken even when the move to Failed is refused
                    // as illegal.
                    transaction.FailureCode = record.FailureCode;
                    CopyNotes(record, transaction);
                    MoveTo(result, transaction, TransactionState.Failed, record);
                    break;

                case JournalRecordType.Abandoned:
                    MoveTo(result, transaction, TransactionState.Abandoned, record);
                    break;

                // Types that are defined but not handled above land here and are reported, rather
                // than being silently skipped.
                default:
                    result.AddFault(string.Format(
                        CultureInfo.InvariantCulture,
                        "Journal record {0} has a type this build does not fold.",
                        record.Sequence));
                    break;
            }
        }

        /// <summary>
        /// AlreadyRestored and NeedsRestore both count as reverted. Unknown, or any decision not
        /// listed, counts as a failed revert.
        /// </summary>
        private static StepProgress ProgressFor(RecoveryDecision decision)
        {
            switch (decision)
            {
                case RecoveryDecision.AlreadyRestored:
                case RecoveryDecision.NeedsRestore:
                    return StepProgress.Reverted;
                case RecoveryDecision.Conflict:
                    return StepProgress.RevertConflict;
                case RecoveryDecision.CannotDetermine:
                    return StepProgress.RevertUndetermined;
                default:
                    return StepProgress.RevertFailed;
            }
        }

        private static void MoveTo(
            JournalProjection result,
            NetworkTransaction transaction,
            TransactionState next,
            JournalRecord record)
        {
            // A transaction with no state yet takes the first state it is given, even one that is
            // not Created. The fault is reported, but the state is still set.
            if (transaction.State == TransactionState.Unknown)
            {
                if (next != TransactionState.Created)
                {
                    result.AddFault(string.Format(
                        CultureInfo.InvariantCulture,
                        "Journal record {0} moves a transaction to {1} before it was created.",
                        record.Sequence,
                        next));
                }
                transaction.State = next;
                return;
            }

            // An illegal move leaves the state unchanged, so later records are checked against the
            // last state that was legally reached.
            if (!TransactionStateMachine.IsLegal(transaction.State, next))
            {
                result.AddFault(string.Format(
                    CultureInfo.InvariantCulture,
                    "Journal record {0} moves a transaction from {1} to {2}, which the model forbids.",
                    record.Sequence,
                    transaction.State,
                    next));
                return;
            }

            transaction.State = next;
        }

        /// <summary>
        /// Steps are taken from the intent record, and only there. A transaction's steps are
        /// fixed the moment the pull's intent is durable; recording a second intent would let a
        /// later record change the target out from under everything recovery has already done,
        /// so a second intent is a fault rather than an update.
        /// </summary>
        private static void LoadSteps(JournalProjection result, NetworkTransaction transaction, JournalRecord record)
        {
            // The check is on existing steps, not on earlier intent records. If a first intent
            // produced no usable steps, a second intent is still loaded.
            if (transaction.Steps.Count > 0)
            {
                result.AddFault(string.Format(
                    CultureInfo.InvariantCulture,
                    "Journal record {0} records intent for a transaction that already has steps.",
                    record.Sequence));
                return;
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            // A step without an identifier, or one that repeats an identifier, is skipped. The
            // other steps in the same record are still loaded.
            foreach (JournalStepRecord stored in record.Steps)
            {
                if (stored == null || string.IsNullOrEmpty(stored.StepId))
                {
                    result.AddFault(string.Format(
                        CultureInfo.InvariantCulture,
                        "Journal record {0} carries a step with no identifier.",
                        record.Sequence));
                    continue;
                }

                if (!seen.Add(stored.StepId))
                {
                    result.AddFault(string.Format(
                        CultureInfo.InvariantCulture,
                        "Journal record {0} carries step {1} twice.",
                        record.Sequence,
                        Abbreviate(stored.StepId)));
                    continue;
                }

                // A null result means the step could not be rebuilt and its fault has already been
                // reported.
                NetworkTransactionStep step = TryRebuild(stored, result, record.Sequence);
                if (step != null)
                {
                    transaction.Steps.Add(step);
                }
            }
        }

        private static NetworkTransactionStep TryRebuild(JournalStepRecord stored, JournalProjection result, long sequence)
        {
            NetworkStateKey key;
            try
            {
                // A key rejected with ArgumentException drops the step entirely. Other exception
                // types are not caught here.
                key = new NetworkStateKey(stored.StateKind, stored.StateScope);
            }
            catch (ArgumentException)
            {
                result.AddFault(string.Format(
                    CultureInfo.InvariantCulture,
                    "Journal record {0} carries a step whose state key is not valid.",
                    sequence));
                return null;
            }

            // Both sides are always rebuilt, so a failure in the before state does not stop the
            // after state from being checked.
            bool intact = true;
            NetworkStateValue before = Rebuild(stored.BeforeAvailability, stored.Before, stored.BeforeFingerprint, ref intact);
            NetworkStateValue after = Rebuild(stored.AfterAvailability, stored.After, stored.AfterFingerprint, ref intact);

            NetworkStateOperation operation = stored.Operation;
            if (operation == NetworkStateOperation.Unspecified)
            {
                result.AddFault(string.Format(
                    CultureInfo.InvariantCulture,
                    "Journal record {0} carries a step with no operation.",
                    sequence));
                return null;
            }

            // A step that is not intact is still added, with IsIntact false, so it stays visible.
            // A step with no operation, by contrast, is dropped.
            if (!intact)
            {
                result.AddFault(string.Format(
                    CultureInfo.InvariantCulture,
                    "Journal record {0} carries a step whose captured state did not read back intact. Recovery will not act on it.",
                    sequence));
            }

            var step = new NetworkTransactionStep(stored.StepId, key, operation, before, after);
            step.IsIntact = intact;
            return step;
        }

        /// <summary>
        /// A state is rebuilt from what was written, and the write is re-checked against the
        /// fingerprint it was sealed with. A captured state that no longer matches its own
        /// fingerprint is read back as unreadable and its step is marked as not intact, because
        /// a state that cannot vouch for itself is not one recovery is entitled to act on.
        /// </summary>
        private static NetworkStateValue Rebuild(
            NetworkStateAvailability availability,
            IList<JournalNote> notes,
            string expectedFingerprint,
            ref bool intact)
        {
            // Unreadable and Absent carry no fields and no fingerprint, and they do not mark the
            // step as not intact.
            if (availability == NetworkStateAvailability.Unreadable)
            {
                return NetworkStateValue.Unreadable();
            }

            if (availability == NetworkStateAvailability.Absent)
            {
                return NetworkStateValue.Absent();
            }

            var fields = new List<NetworkStateField>();
            if (notes != null)
            {
                foreach (JournalNote note in notes)
                {
                    // One null field makes the whole state unreadable; a state with fields missing
                    // is never rebuilt.
                    if (note == null)
                    {
                        intact = false;
                        return NetworkStateValue.Unreadable();
                    }
                    fields.Add(new NetworkStateField(note.Name, note.Value));
                }
            }

            NetworkStateValue rebuilt;
            try
            {
                rebuilt = NetworkStateValue.Present(fields);
            }
            catch (ArgumentException)
            {
                intact = false;
                return NetworkStateValue.Unreadable();
            }

            // An empty expected fingerprint skips the check, so the state is accepted as it was
            // rebuilt.
            if (!string.IsNullOrEmpty(expectedFingerprint) &&
                !string.Equals(rebuilt.Fingerprint, expectedFingerprint, StringComparison.Ordinal))
            {
                intact = false;
                return NetworkStateValue.Unreadable();
            }

            return rebuilt;
        }

        private static void SetProgress(
            JournalProjection result,
            NetworkTransaction transaction,
            JournalRecord record,
            StepProgress progress)
        {
            NetworkTransactionStep step = transaction.FindStep(record.StepId);
            if (step == null)
            {
                result.AddFault(string.Format(
                    CultureInfo.InvariantCulture,
                    "Journal record {0} names step {1}, which is not in the transaction's intent.",
                    record.Sequence,
                    Abbreviate(record.StepId)));
                return;
            }

            step.Progress = progress;
            // Unknown decisions and empty fingerprints leave earlier values in place. These fields
            // only ever move forward to a new known value.
            if (record.Decision != RecoveryDecision.Unknown)
            {
                step.Decision = record.Decision;
            }
            if (!string.IsNullOrEmpty(record.ObservedFingerprint))
            {
                step.ObservedFingerprint = record.ObservedFingerprint;
            }
        }

        private static void CopyNotes(JournalRecord record, NetworkTransaction transaction)
        {
            // The notes replace any earlier failure metadata, so a later failure's notes overwrite
            // those of an earlier one.
            transaction.FailureMetadata.Clear();
            foreach (JournalNote note in record.Notes)
            {
                if (note != null)
                {
                    transaction.FailureMetadata.Add(note);
                }
            }
        }

        private static string Abbreviate(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "(none)";
            }
            // Identifiers in fault text are cut to their first 12 characters; for example, a
            // 36-character identifier shows only its first 12.
            return value.Length <= 12 ? value : value.Substring(0, 12);
        }
    }

    /// <summary>
    /// What a journal has to say, as far as it can be read.
    /// </summary>
    public sealed class JournalProjection
    {
        private readonly List<NetworkTransaction> _transactions = new List<NetworkTransaction>();
        private readonly List<string> _faults = new List<string>();

        public IList<NetworkTransaction> Transactions
        {
            get { return _transactions; }
        }

        /// <summary>
        /// Faults found while folding: records out of order, duplicated, or carrying what this
        /// build does not understand. Present means the journal cannot be trusted to have agreed
        /// with itself, and a caller that needs the state should not be given it as though it
        /// were complete.
        /// </summary>
        public IList<string> Faults
        {
            get { return _faults; }
        }

        public bool HasFaults
        {
            get { return _faults.Count > 0; }
        }

        public int SchemaVersion { get; set; }
        public long Generation { get; set; }
        public long HighestSequence { get; set; }

        /// <summary>
        /// Transactions that are not terminal. After a clean start this is the set recovery
        /// still owes a decision on, and it must be computable without reading anything but
        /// the journal.
        /// </summary>
        public IList<NetworkTransaction> Incomplete()
        {
            var result = new List<NetworkTransaction>();
            for (int index = 0; index < _transactions.Count; index++)
            {
                if (!_transactions[index].IsTerminal)
                {
                    result.Add(_transactions[index]);
                }
            }
            return result;
        }

        /// <summary>
        /// Internal, so transactions and faults are added only by the projection itself.
        /// </summary>
        internal void Add(NetworkTransaction transaction) { _transactions.Add(transaction); }
        internal void AddFault(string fault) { _faults.Add(fault); }
    }
}
