using System.Collections.Generic;
using Brinoto.Core.Network;
using Brinoto.Service.Network;
using Xunit;

namespace Brinoto.Tests.Core.Network;

// The connect, disconnect and crash-recovery journals are folded in the service job tests; here,
// records the service never writes in that order, made by its own JournalRecordFactory.
public class TransactionProjectionTests
{
    private const string Id = "3f2a9c";
    private const string Svc = "svc";

    [Fact]
    public void RecordsThatDoNotFitAreNamedAsFaults()
    {
        NetworkInterfaceId ethernet = new NetworkInterfaceId(0x10, null);
        NetworkAddress server = NetworkAddress.Parse("203.0.113.10");
        NetworkTransactionStep bypass = new NetworkTransactionStep("bypass.0",
            NetworkStateVocabulary.RouteKey(server, 32, ethernet), NetworkStateOperation.Create,
            NetworkStateValue.Absent(),
            NetworkStateVocabulary.RouteValue(server, 32, NetworkAddress.Parse("192.168.1.1"), ethernet, 0));
        var journal = new List<JournalRecord>
        {
            new JournalRecord { Type = JournalRecordType.Header, SchemaVersion = 1, Generation = 3 },
            JournalRecordFactory.Created(Id, NetworkTransactionKind.Connect, Svc),
            JournalRecordFactory.Intent(Id, Svc, new[] { bypass }),
        };
        // The intent's copy of the bypass step no longer matches the fingerprint it was sealed with.
        journal[2].Steps[0].After[0].Value = "198.51.100.1";
        journal.Add(JournalRecordFactory.Milestone(JournalRecordType.Prepared, "never-created", Svc));
        journal.Add(JournalRecordFactory.Milestone(JournalRecordType.Committed, Id, Svc));
        for (int i = 0; i < journal.Count; i++) journal[i].Sequence = i + 1;

        JournalProjection projection = TransactionProjection.Project(journal);

        Assert.Equal(3, projection.Faults.Count);
        NetworkTransactionStep tampered = projection.Transactions[0].FindStep(bypass.StepId);
        Assert.False(tampered.IsIntact);
        Assert.True(tampered.After.IsUnreadable);
        // Created to Committed is not a legal move, so the state stays where it was.
        Assert.Equal(TransactionState.Created, projection.Transactions[0].State);
    }
}
