using System;
using System.Collections.Generic;
using Brinoto.Core;
using Brinoto.Core.Errors;

namespace Brinoto.Core.Network
{
    /// <summary>
    /// One record in the recovery journal.
    /// </summary>
    /// <remarks>
    /// A record carries what a step touches and what it is expected to look like, as fingerprints
    /// of the state rather than the full values; it never carries what a step does to it.
    /// </remarks>
    public sealed class JournalRecord
    {
        public JournalRecord()
        {
            // Set in the constructor, so a new record is version 1 unless a caller or deserializer
            // sets another value.
            SchemaVersion = 1;
            // Created here, and the setters are private, so the lists are never null and callers
            // fill them, not replace them.
            Steps = new List<JournalStepRecord>();
            Notes = new List<JournalNote>();
        }

        public int SchemaVersion { get; set; }

        public JournalRecordType Type { get; set; }

        /// <summary>
        /// Strings default to empty rather than null, so a record whose field was never set still
        /// reads as empty.
        /// </summary>
        public string TransactionId { get; set; } = string.Empty;

        /// <summary>The record's position in the journal.</summary>
        public long Sequence { get; set; }

        public long Generation { get; set; }

        public string TimestampUtc { get; set; } = string.Empty;

        public string ServiceInstanceId { get; set; } = string.Empty;

        public NetworkTransactionKind Kind { get; set; }

        /// <summary>Present on a step record: which planned step the record is about.</summary>
        public string StepId { get; set; } = string.Empty;

        /// <summary>
        /// Only the fingerprint is kept, not the fields it was computed from.
        /// </summary>
        public string ObservedFingerprint { get; set; } = string.Empty;

        public string OsVersion { get; set; } = string.Empty;

        public string ProductVersion { get; set; } = string.Empty;

        /// <summary>The planned state changes, in the order the plan names them.</summary>
        public IList<JournalStepRecord> Steps { get; private set; }

        public RecoveryDecision Decision { get; set; }

        /// <summary>The stable code of the failure that ended the run, on a decision record written after a failure.</summary>
        public ErrorCode FailureCode { get; set; }

        /// <summary>
        /// Free diagnostic pairs.
        /// </summary>
        public IList<JournalNote> Notes { get; private set; }
    }

    /// <summary>
    /// The state a planned step touches and what it is expected to look like afterwards.
    /// </summary>
    /// <remarks>
    /// There is no field here naming how a step touches its state. A record names the piece
    /// touched, the operation, and the before- and after-image.
    /// </remarks>
    public sealed class JournalStepRecord
    {
        public JournalStepRecord()
        {
            // Created here, so a step record's images are empty lists, never null, when nothing
            // was observed.
            Before = new List<JournalNote>();
            After = new List<JournalNote>();
        }

        public string StepId { get; set; } = string.Empty;

        public NetworkStateKind StateKind { get; set; }

        /// <summary>The key of the touched state.</summary>
        public string StateScope { get; set; } = string.Empty;

        /// <summary>Fingerprint of the before image.</summary>
        public string BeforeFingerprint { get; set; } = string.Empty;

        /// <summary>Fingerprint of the after image.</summary>
        public string AfterFingerprint { get; set; } = string.Empty;

        /// <summary>Create, Modify, or Delete.</summary>
        public NetworkStateOperation Operation { get; set; }

        /// <summary>
        /// Kept next to the fingerprint so an absent or unreadable before image can be told apart
        /// from an empty field list.
        /// </summary>
        public NetworkStateAvailability BeforeAvailability { get; set; }

        /// <summary>The observed before image when one was available.</summary>
        public IList<JournalNote> Before { get; private set; }

        public NetworkStateAvailability AfterAvailability { get; set; }

        /// <summary>The observed after image when one was available.</summary>
        public IList<JournalNote> After { get; private set; }
    }

    /// <summary>
    /// One free diagnostic pair.
    /// </summary>
    public sealed class JournalNote
    {
        /// <summary>
        /// A parameterless constructor lets a serializer build notes before it sets their
        /// properties.
        /// </summary>
        public JournalNote() { }

        public JournalNote(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;
    }
}
