using System.Collections.Generic;
using System.Linq;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Service.Network;
using Xunit;

namespace Brinoto.Tests.Core.Network;

// Every record comes from the service's own JournalRecordFactory, in the order the service writes
// it, so a record Core does not fold the way the service means it fails here.
public class TransactionProjectionTests
{
    private const string Id = "3f2a9c";
    private const string Svc = "svc";
    private static readonly NetworkInterfaceId Ethernet = new NetworkInterfaceId(0x10, null);

    // The records NetworkTransactionCoordinator writes, in its order, up to Committed, after the
    // store's header.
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
            JournalRecordFactory.Created(Id, NetworkTransactionKind.Connect, Svc),
            JournalRecordFactory.Intent(Id, Svc, new[] { bypass, dns }),
            JournalRecordFactory.Milestone(JournalRecordType.Prepared, Id, Svc),
        };
        foreach (NetworkTransactionStep step in new[] { bypass, dns })
        {
            records.Add(JournalRecordFactory.StepMark(JournalRecordType.StepApplying, Id, Svc, step.StepId));
            records.Add(JournalRecordFactory.StepApplied(Id, Svc, step.StepId, step.After.Fingerprint));
        }
        records.Add(JournalRecordFactory.Milestone(JournalRecordType.Applied, Id, Svc));
        records.Add(JournalRecordFactory.Milestone(JournalRecordType.Verifying, Id, Svc));
        records.Add(JournalRecordFactory.Milestone(JournalRecordType.Committed, Id, Svc));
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

        // Disconnect: RecoveryManager's release hands the steps to the reverter, last step first.
        Revert(journal, dns, RecoveryDecision.NeedsRestore);
        Revert(journal, bypass, RecoveryDecision.AlreadyRestored);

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
        journal.Add(JournalRecordFactory.Failure(JournalRecordType.RecoveryRequired, Id, Svc,
            ErrorCode.NetworkTransactionRecovered, new JournalNote("priorState", transaction.State.ToString())));
        journal.Add(JournalRecordFactory.Milestone(JournalRecordType.RecoveryStarted, Id, Svc));
        Revert(journal, dns, RecoveryDecision.AlreadyRestored);
        Revert(journal, bypass, RecoveryDecision.NeedsRestore);
        journal.Add(JournalRecordFactory.Milestone(JournalRecordType.Recovered, Id, Svc));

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
        journal.Add(JournalRecordFactory.Milestone(JournalRecordType.RollbackStarted, Id, Svc));
        Revert(journal, dns, RecoveryDecision.RestoreFailed, ErrorCode.NetworkRestoreFailed);
        Revert(journal, bypass, RecoveryDecision.NeedsRestore);
        journal.Add(JournalRecordFactory.Failure(JournalRecordType.RecoveryRequired, Id, Svc,
            ErrorCode.NetRollbackFailed, new JournalNote("unresolved", "1")));

        NetworkTransaction stuck = TransactionProjection.Project(Sequenced(journal)).Transactions[0];
        Assert.Equal(TransactionState.RecoveryRequired, stuck.State);
        Assert.Equal(ErrorCode.NetRollbackFailed, stuck.FailureCode);
        Assert.Equal(StepProgress.RevertFailed, stuck.FindStep(dns.StepId).Progress);
        Assert.Equal(new[] { dns.StepId }, stuck.Steps.Where(s => s.MayOwnHostState).Select(s => s.StepId));

        // The next start: already marked, so recovery starts straight away and reverts what is left.
        journal.Add(JournalRecordFactory.Milestone(JournalRecordType.RecoveryStarted, Id, Svc));
        Revert(journal, dns, RecoveryDecision.NeedsRestore);
        journal.Add(JournalRecordFactory.Milestone(JournalRecordType.Recovered, Id, Svc));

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
        journal.Add(JournalRecordFactory.Milestone(JournalRecordType.Prepared, "never-created", Svc));
        journal.Add(JournalRecordFactory.Milestone(JournalRecordType.Committed, Id, Svc));

        JournalProjection projection = TransactionProjection.Project(Sequenced(journal));

        Assert.Equal(3, projection.Faults.Count);
        NetworkTransactionStep tampered = projection.Transactions[0].FindStep(bypass.StepId);
        Assert.False(tampered.IsIntact);
        Assert.True(tampered.After.IsUnreadable);
        // Created to Committed is not a legal move, so the state stays where it was.
        Assert.Equal(TransactionState.Created, projection.Transactions[0].State);
    }

    // What TransactionReverter writes for one step: the mark before the attempt, then the decision
    // with what it read back (the prior state once put back, the applied one when the restore failed).
    private static void Revert(List<JournalRecord> journal, NetworkTransactionStep step, RecoveryDecision decision,
        ErrorCode failure = ErrorCode.Success)
    {
        journal.Add(JournalRecordFactory.StepMark(JournalRecordType.StepReverting, Id, Svc, step.StepId));
        string observed = failure == ErrorCode.Success ? step.Before.Fingerprint : step.After.Fingerprint;
        journal.Add(JournalRecordFactory.StepReverted(Id, Svc, step.StepId, decision, observed, failure));
    }

    private static IEnumerable<JournalRecord> Sequenced(List<JournalRecord> records)
    {
        for (int i = 0; i < records.Count; i++) records[i].Sequence = i + 1;
        return records;
    }
}
