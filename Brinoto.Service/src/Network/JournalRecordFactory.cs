/*
 * Builds journal records for network transactions. Every public factory goes through Base, which
 * stamps a new record with its type, schema version 1, the transaction and instance ids and a UTC
 * timestamp, and then fills only the fields that record type uses. Intent flattens each step
 * through Describe into a step record with before and after snapshots. No state is shared between
 * calls, and each call returns a fresh record.
 */
namespace Brinoto.Service.Network
{
    using System;
    using System.Collections.Generic;
    using Brinoto.Core.Errors;
    using Brinoto.Core.Network;

    /// <summary>
    /// Builds the journal's typed record shapes, each stamped with the schema version, the
    /// transaction, the service instance and the current UTC time.
    /// </summary>
    internal static class JournalRecordFactory
    {
        internal static JournalRecord Created(string transactionId, NetworkTransactionKind kind, string instanceId)
        {
            JournalRecord record = Base(JournalRecordType.TransactionCreated, transactionId, instanceId);
            // Only creation records carry the transaction kind.
            record.Kind = kind;
            return record;
        }

        internal static JournalRecord Intent(string transactionId, string instanceId, IEnumerable<NetworkTransactionStep> steps)
        {
            JournalRecord record = Base(JournalRecordType.IntentRecorded, transactionId, instanceId);
            // Steps are described in the order the sequence yields them, so the journal keeps the
            // caller's step order.
            foreach (NetworkTransactionStep step in steps)
            {
                record.Steps.Add(Describe(step));
            }

            return record;
        }

        internal static JournalRecord Milestone(JournalRecordType type, string transactionId, string instanceId)
        {
            // The caller picks the type, and the record holds only the base stamp fields.
            return Base(type, transactionId, instanceId);
        }

        internal static JournalRecord StepMark(JournalRecordType type, string transactionId, string instanceId, string stepId)
        {
            JournalRecord record = Base(type, transactionId, instanceId);
            // The type is again the caller's choice, and only the step id is added to the base
            // stamp.
            record.StepId = stepId;
            return record;
        }

        internal static JournalRecord StepApplied(string transactionId, string instanceId, string stepId, string observedFingerprint)
        {
            JournalRecord record = Base(JournalRecordType.StepApplied, transactionId, instanceId);
            record.StepId = stepId;
            // Only StepApplied and StepReverted records carry an observed fingerprint.
            record.ObservedFingerprint = observedFingerprint;
            return record;
        }

        /// <summary>StepReverted carries the decision and the observation alongside the failure code.</summary>
        internal static JournalRecord StepReverted(
            string transactionId,
            string instanceId,
            string stepId,
            RecoveryDecision decision,
            string observedFingerprint,
            ErrorCode failureCode)
        {
            JournalRecord record = Base(JournalRecordType.StepReverted, transactionId, instanceId);
            record.StepId = stepId;
            record.Decision = decision;
            record.ObservedFingerprint = observedFingerprint;
            record.FailureCode = failureCode;
            return record;
        }

        internal static JournalRecord Failure(JournalRecordType type, string transactionId, string instanceId, ErrorCode code, params JournalNote[] notes)
        {
            JournalRecord record = Base(type, transactionId, instanceId);
            record.FailureCode = code;
            // An explicit null array is accepted, and null entries are skipped: Failure(t, id,
            // inst, code, null, note) stores just the one note.
            if (notes != null)
            {
                for (int i = 0; i < notes.Length; i++)
                {
                    if (notes[i] != null) { record.Notes.Add(notes[i]); }
                }
            }

            return record;
        }

        internal static JournalStepRecord Describe(NetworkTransactionStep step)
        {
            JournalStepRecord record = new JournalStepRecord
            {
                StepId = step.StepId,
                StateKind = step.Key.Kind,
                StateScope = step.Key.Scope,
                Operation = step.Operation,
                BeforeAvailability = step.Before.Availability,
                BeforeFingerprint = step.Before.Fingerprint,
                AfterAvailability = step.After.Availability,
                AfterFingerprint = step.After.Fingerprint
            };
            // Before and after fields are copied as separate name/value lists, so their counts may
            // differ, for example when a step adds state that had no prior fields.
            foreach (NetworkStateField field in step.Before.Fields)
            {
                record.Before.Add(new JournalNote(field.Name, field.Value));
            }

            foreach (NetworkStateField field in step.After.Fields)
            {
                record.After.Add(new JournalNote(field.Name, field.Value));
            }

            return record;
        }

        private static JournalRecord Base(JournalRecordType type, string transactionId, string instanceId)
        {
            // SchemaVersion is fixed at 1 for every record. The "o" round-trip format with the
            // invariant culture gives an ISO 8601 timestamp that does not depend on the machine's
            // culture settings.
            return new JournalRecord
            {
                Type = type,
                SchemaVersion = 1,
                TransactionId = transactionId,
                ServiceInstanceId = instanceId,
                TimestampUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
            };
        }
    }
}
