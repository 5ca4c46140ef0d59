using System.Collections.Generic;
using System.Linq;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Xunit;

namespace Brinoto.Tests.Core.Network;

public class TransactionProjectionTests
{
    private const string Id = "3f2a9c";
    private static readonly NetworkInterfaceId Ethernet = new NetworkInterfaceId(0x10, null);

    // The records NetworkTransactionCoordinator writes, in its order, up to Committed.
    private static List<JournalRecord> CommittedJournal(out NetworkTransactionStep bypass, out NetworkTransactionStep dns)
    {
        NetworkAddress server = NetworkAddress.Parse("203.0.113.10");
        bypass = new NetworkTransactionStep("bypass.0",
            NetworkStateVocabulary.RouteKey(server, 32, Ethernet), NetworkStateOperation.Create,
            NetworkStateValue.Absent(),
            NetworkStateVocabulary.RouteValue(server, 32, NetworkAddress.Parse("192.168.1.1"), Ethernet, 0));
        dns = new NetworkTransactionStep("dns.underlay.0",
            NetworkStateVocabulary.DnsKey(AddressFamily.Ipv4, Ethernet), NetworkStateOperation.Modify,
            NetworkStateVocabulary.DnsValue(AddressFamily.Ipv4, new[] { NetworkAddress.Parse("192.168.1.1") }, true),
            NetworkStateVocabulary.DnsValue(AddressFamily.Ipv4, new[] { NetworkAddress.Parse("1.1.1.1") }, false));

        var records = new List<JournalRecord>
        {
            new JournalRecord { Type = JournalRecordType.Header, SchemaVersion = 1, Generation = 3 },
            Record(JournalRecordType.TransactionCreated),
            Intent(bypass, dns),
            Record(JournalRecordType.Prepared),
        };
        foreach (NetworkTransactionStep step in new[] { bypass, dns })
        {
            records.Add(Record(JournalRecordType.StepApplying, step.StepId));
            JournalRecord applied = Record(JournalRecordType.StepApplied, step.StepId);
            applied.ObservedFingerprint = step.After.Fingerprint;
            records.Add(applied);
        }
        records.Add(Record(JournalRecordType.Applied));
        records.Add(Record(JournalRecordType.Verifying));
        records.Add(Record(JournalRecordType.Committed));
        return records;
    }

    [Fact]
    public void ConnectThenReleaseFoldsToACommittedTransactionThatNoLongerOwnsTheHost()
    {
        List<JournalRecord> journal = CommittedJournal(out NetworkTransactionStep bypass, out NetworkTransactionStep dns);

        JournalProjection connected = TransactionProjection.Project(Sequenced(journal));
        Assert.Empty(connected.Faults);
        Assert.Equal(3, connected.Generation);
        NetworkTransaction transaction = Assert.Single(connected.Transactions);
        Assert.Equal(TransactionState.Committed, transaction.State);
        Assert.Equal(NetworkTransactionKind.Connect, transaction.Kind);
        Assert.True(transaction.IsTerminal);
        Assert.Empty(connected.Incomplete());
        // A committed tunnel still owns its routes, so a crash while connected is put back.
        Assert.True(transaction.MayOwnHostState);
        Assert.All(transaction.Steps, s => Assert.Equal(StepProgress.Applied, s.Progress));
        Assert.True(transaction.FindStep("dns.underlay.0").Before.Matches(dns.Before));
        Assert.True(transaction.FindStep("bypass.0").After.Matches(bypass.After));

        // Disconnect: the reverter, last step first.
        journal.Add(Record(JournalRecordType.StepReverting, dns.StepId));
        journal.Add(Reverted(dns.StepId, RecoveryDecision.NeedsRestore));
        journal.Add(Record(JournalRecordType.StepReverting, bypass.StepId));
        journal.Add(Reverted(bypass.StepId, RecoveryDecision.AlreadyRestored));

        JournalProjection released = TransactionProjection.Project(Sequenced(journal));
        Assert.Empty(released.Faults);
        transaction = released.Transactions[0];
        Assert.Equal(TransactionState.Committed, transaction.State);
        Assert.False(transaction.MayOwnHostState);
        Assert.All(transaction.Steps, s => Assert.Equal(StepProgress.Reverted, s.Progress));
    }

    [Fact]
    public void ACrashMidApplyLeavesWorkThatRecoveryCanFinishWithoutFaults()
    {
        List<JournalRecord> full = CommittedJournal(out NetworkTransactionStep bypass, out NetworkTransactionStep dns);
        // The process died after StepApplying for the second step was made durable.
        List<JournalRecord> journal = full.Take(7).ToList();
        Assert.Equal(JournalRecordType.StepApplying, journal[6].Type);

        JournalProjection afterCrash = TransactionProjection.Project(Sequenced(journal));
        Assert.Empty(afterCrash.Faults);
        NetworkTransaction transaction = Assert.Single(afterCrash.Incomplete());
        Assert.Equal(TransactionState.Applying, transaction.State);
        Assert.True(TransactionStateMachine.RequiresRecovery(transaction.State));
        Assert.Equal(StepProgress.Applied, transaction.FindStep(bypass.StepId).Progress);
        Assert.Equal(dns.StepId, Assert.Single(transaction.UnknownOutcomeSteps).StepId);
        Assert.True(transaction.Steps.All(s => s.MayOwnHostState && s.IsIntact));

        // What RecoveryManager writes for an unfinished transaction.
        JournalRecord failure = Record(JournalRecordType.RecoveryRequired);
        failure.FailureCode = ErrorCode.NetworkTransactionRecovered;
        failure.Notes.Add(new JournalNote("priorState", transaction.State.ToString()));
        journal.Add(failure);
        journal.Add(Record(JournalRecordType.RecoveryStarted));
        journal.Add(Record(JournalRecordType.StepReverting, dns.StepId));
        journal.Add(Reverted(dns.StepId, RecoveryDecision.AlreadyRestored));
        journal.Add(Record(JournalRecordType.StepReverting, bypass.StepId));
        journal.Add(Reverted(bypass.StepId, RecoveryDecision.NeedsRestore));
        journal.Add(Record(JournalRecordType.Recovered));

        JournalProjection recovered = TransactionProjection.Project(Sequenced(journal));
        Assert.Empty(recovered.Faults);
        transaction = recovered.Transactions[0];
        Assert.Equal(TransactionState.Recovered, transaction.State);
        Assert.Equal(ErrorCode.NetworkTransactionRecovered, transaction.FailureCode);
        Assert.Equal("Applying", transaction.FailureMetadata.Single().Value);
        Assert.False(transaction.MayOwnHostState);
        Assert.Empty(recovered.Incomplete());
    }

    [Fact]
    public void AFailedRollbackIsLeftToRecoveryAndARestartFinishesIt()
    {
        List<JournalRecord> journal = CommittedJournal(out NetworkTransactionStep bypass, out NetworkTransactionStep dns)
            .Take(10).ToList();
        // Verification failed: the coordinator rolls back, and one step cannot be put back.
        journal.Add(Record(JournalRecordType.RollbackStarted));
        journal.Add(Record(JournalRecordType.StepReverting, dns.StepId));
        JournalRecord failedRevert = Reverted(dns.StepId, RecoveryDecision.RestoreFailed);
        failedRevert.FailureCode = ErrorCode.NetworkRestoreFailed;
        journal.Add(failedRevert);
        journal.Add(Record(JournalRecordType.StepReverting, bypass.StepId));
        journal.Add(Reverted(bypass.StepId, RecoveryDecision.NeedsRestore));
        JournalRecord rollbackFailed = Record(JournalRecordType.RecoveryRequired);
        rollbackFailed.FailureCode = ErrorCode.NetRollbackFailed;
        journal.Add(rollbackFailed);

        NetworkTransaction stuck = TransactionProjection.Project(Sequenced(journal)).Transactions[0];
        Assert.Equal(TransactionState.RecoveryRequired, stuck.State);
        Assert.Equal(ErrorCode.NetRollbackFailed, stuck.FailureCode);
        Assert.Equal(StepProgress.RevertFailed, stuck.FindStep(dns.StepId).Progress);
        Assert.Equal(new[] { dns.StepId }, stuck.Steps.Where(s => s.MayOwnHostState).Select(s => s.StepId));

        // The next start: already marked, so recovery starts straight away and reverts what is left.
        journal.Add(Record(JournalRecordType.RecoveryStarted));
        journal.Add(Record(JournalRecordType.StepReverting, dns.StepId));
        journal.Add(Reverted(dns.StepId, RecoveryDecision.NeedsRestore));
        journal.Add(Record(JournalRecordType.Recovered));

        JournalProjection done = TransactionProjection.Project(Sequenced(journal));
        Assert.Empty(done.Faults);
        Assert.Equal(TransactionState.Recovered, done.Transactions[0].State);
        Assert.False(done.Transactions[0].MayOwnHostState);
    }

    [Fact]
    public void RecordsThatDoNotFitAreNamedAsFaults()
    {
        List<JournalRecord> journal = CommittedJournal(out NetworkTransactionStep bypass, out _).Take(3).ToList();
        // The intent's copy of the bypass step no longer matches the fingerprint it was sealed with.
        journal[2].Steps[0].After[0].Value = "198.51.100.1";
        JournalRecord orphan = Record(JournalRecordType.Prepared);
        orphan.TransactionId = "never-created";
        journal.Add(orphan);
        journal.Add(Record(JournalRecordType.Committed));

        JournalProjection projection = TransactionProjection.Project(Sequenced(journal));

        Assert.Equal(3, projection.Faults.Count);
        NetworkTransactionStep tampered = projection.Transactions[0].FindStep(bypass.StepId);
        Assert.False(tampered.IsIntact);
        Assert.True(tampered.After.IsUnreadable);
        // Created to Committed is not a legal move, so the state stays where it was.
        Assert.Equal(TransactionState.Created, projection.Transactions[0].State);
    }

    private static JournalRecord Record(JournalRecordType type, string stepId = "")
    {
        return new JournalRecord { Type = type, TransactionId = Id, ServiceInstanceId = "svc", StepId = stepId, Kind = NetworkTransactionKind.Connect };
    }

    private static JournalRecord Reverted(string stepId, RecoveryDecision decision)
    {
        JournalRecord record = Record(JournalRecordType.StepReverted, stepId);
        record.Decision = decision;
        return record;
    }

    // JournalRecordFactory.Describe: both images as notes, with their fingerprints and availabilities.
    private static JournalRecord Intent(params NetworkTransactionStep[] steps)
    {
        JournalRecord record = Record(JournalRecordType.IntentRecorded);
        foreach (NetworkTransactionStep step in steps)
        {
            var stored = new JournalStepRecord
            {
                StepId = step.StepId,
                StateKind = step.Key.Kind,
                StateScope = step.Key.Scope,
                Operation = step.Operation,
                BeforeAvailability = step.Before.Availability,
                BeforeFingerprint = step.Before.Fingerprint,
                AfterAvailability = step.After.Availability,
                AfterFingerprint = step.After.Fingerprint,
            };
            foreach (NetworkStateField field in step.Before.Fields) stored.Before.Add(new JournalNote(field.Name, field.Value));
            foreach (NetworkStateField field in step.After.Fields) stored.After.Add(new JournalNote(field.Name, field.Value));
            record.Steps.Add(stored);
        }
        return record;
    }

    private static IEnumerable<JournalRecord> Sequenced(List<JournalRecord> records)
    {
        for (int i = 0; i < records.Count; i++) records[i].Sequence = i + 1;
        return records;
    }
}
