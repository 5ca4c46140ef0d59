/*
 * Checks the network-state journal against the two ways the service can be left with changes in
 * place: a run that dies before committing, whose settings the next start reverts from the
 * journal, and a disconnect that cannot revert the resolvers, which blocks further changes until
 * netstate.repair succeeds. The first test copies the journal file and the network double part way
 * through a connect and builds a second service over them. The second test drives netstate.repair
 * while a revert is refused and again once it is allowed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Platform.Journal;
using Brinoto.Service.Ipc;
using Xunit;

namespace Brinoto.Tests.Service.Jobs;

[Collection("Service jobs")]
public sealed class NetworkStateJobsTests
{
    /// <summary>
    /// Each step writes one of these pairs, applying then applied or reverting then reverted, and
    /// the expected record list repeats a pair per step.
    /// </summary>
    private static readonly JournalRecordType[] Apply = { JournalRecordType.StepApplying, JournalRecordType.StepApplied };
    private static readonly JournalRecordType[] Revert = { JournalRecordType.StepReverting, JournalRecordType.StepReverted };

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AChangeLeftUncommittedByACrashIsPutBackAtTheNextStartAndAForeignSettingIsLeftAlone(bool changedMeanwhile)
    {
        // The first run dies while its traffic check runs: the routes and resolvers are applied
        // and journalled, and nothing says they were committed.
        string crashed = Scratch.NewDirectory();
        IDictionary<NetworkStateKey, NetworkStateValue> left = null;
        using (ServiceUnderTest first = new ServiceUnderTest())
        {
            // The hook fires before the traffic check, after every setting has been applied and
            // journalled but before any commit, so the copied journal and network snapshot hold
            // what a crash at that point would leave.
            first.Machine.BeforeVerify = () =>
            {
                // FileShare.ReadWrite lets the copy open the journal even while another handle
                // still has it open for writing.
                using (FileStream source = new FileStream(first.JournalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream copy = File.Create(Path.Combine(crashed, FileJournalStore.FileName)))
                {
                    source.CopyTo(copy);
                }
                left = first.Network.Copy();
            };
            first.Connect(first.AddServer());
        }
        // A fresh network double is seeded with the snapshot, so the next service starts on what
        // the crashed run left behind.
        FakeNetwork network = new FakeNetwork();
        foreach (KeyValuePair<NetworkStateKey, NetworkStateValue> setting in left)
        {
            network.Set(setting.Key, setting.Value);
        }
        // In the changed case one resolver key gets a value the service never wrote, which
        // recovery must treat as a conflict and leave as it found it.
        NetworkStateKey foreign = left.Keys.First(key => key.Kind == NetworkStateKind.Resolver);
        if (changedMeanwhile)
        {
            network.Set(foreign, NetworkStateValue.Present("servers", "192.0.2.53"));
        }

        // The second service reads the copied journal from the crashed directory and is expected
        // to have recovered before its first request.
        using (ServiceUnderTest next = new ServiceUnderTest(network, null, crashed))
        {
            NetworkStateStatusResponse status = next.Answer<NetworkStateStatusResponse>("netstate.status");

            Assert.True(status.ChangesAllowed);
            Assert.Equal(1, status.TransactionsRecovered);
            // Five steps were applied; with one foreign value four are restored and one conflicts,
            // and only the foreign setting stays on the network.
            Assert.Equal(changedMeanwhile ? 4 : 5, status.StepsRestored);
            Assert.Equal(changedMeanwhile ? 1 : 0, status.Conflicts);
            Assert.Equal(0, status.Unresolved);
            Assert.Equal(changedMeanwhile ? 1 : 0, network.Count);
            if (changedMeanwhile)
            {
                Assert.Equal("192.0.2.53", network.Copy()[foreign].Find("servers"));
            }

            // What the service wrote, before and after the crash, in the vocabulary Core folds.
            List<JournalRecordType> written = next.Host.Coordinator.Journal.Read().Records
                .Select(record => record.Type).Where(type => type != JournalRecordType.Header).ToList();
            // Three opening records, five apply pairs, Applied and Verifying from the first run,
            // then RecoveryRequired, RecoveryStarted, five revert pairs and Recovered from the
            // second; the expected sequence is the same whether or not a conflict was found.
            List<JournalRecordType> expected = new List<JournalRecordType>
                { JournalRecordType.TransactionCreated, JournalRecordType.IntentRecorded, JournalRecordType.Prepared };
            expected.AddRange(Enumerable.Repeat(Apply, 5).SelectMany(pair => pair));
            expected.AddRange(new[] { JournalRecordType.Applied, JournalRecordType.Verifying, JournalRecordType.RecoveryRequired, JournalRecordType.RecoveryStarted });
            expected.AddRange(Enumerable.Repeat(Revert, 5).SelectMany(pair => pair));
            expected.Add(JournalRecordType.Recovered);
            Assert.Equal(expected, written);
            JournalProjection journal = next.Journal();
            Assert.False(journal.HasFaults);
            NetworkTransaction transaction = Assert.Single(journal.Transactions);
            Assert.Equal(TransactionState.Recovered, transaction.State);
            // A recovered transaction carries NetworkTransactionRecovered as its failure code.
            Assert.Equal(ErrorCode.NetworkTransactionRecovered, transaction.FailureCode);
            NetworkTransactionStep judged = transaction.Steps.Single(step => step.Key.Equals(foreign));
            Assert.Equal(changedMeanwhile ? RecoveryDecision.Conflict : RecoveryDecision.NeedsRestore, judged.Decision);
            Assert.Equal(changedMeanwhile ? StepProgress.RevertConflict : StepProgress.Reverted, judged.Progress);
        }
        Scratch.Delete(crashed);
    }

    [Fact]
    public void ADisconnectThatCannotPutTheResolversBackLeavesRecoveryRequiredUntilARepairDoes()
    {
        using (ServiceUnderTest service = new ServiceUnderTest())
        {
            service.Connect(service.AddServer());
            // Repair is refused while a connection is up.
            Assert.Equal(ErrorCode.RepairNotSafeDuringConnection, service.Call("netstate.repair").Error.Code);
            // Refusing resolver reverts makes the disconnect stop short, leaving two settings in
            // place and the state RecoveryRequired.
            service.Network.RefuseRevert = NetworkStateKind.Resolver;

            Assert.Equal(ErrorCode.DisconnectCleanupIncomplete, service.Call("connection.disconnect").Error.Code);

            ConnectionStatusReport status = service.Answer<ConnectionStatusReport>("connection.status");
            Assert.Equal(ConnectionState.RecoveryRequired, status.State);
            Assert.Contains(status.Announcements, announcement => announcement.Kind == AnnouncementKind.RecoveryRequired);
            Assert.Equal(2, service.Network.Count);
            NetworkStateStatusResponse blocked = service.Answer<NetworkStateStatusResponse>("netstate.status");
            Assert.False(blocked.ChangesAllowed);
            Assert.NotEqual(0, blocked.BlockedByCode);
            // While the revert is still refused a repair reports Failed and changes stay blocked.
            Assert.Equal(NetworkRepairOutcome.Failed, service.Answer<NetworkRepairResponse>("netstate.repair").Outcome);

            service.Network.RefuseRevert = null;
            // Once reverts go through, a repair restores the two leftover settings and lifts the
            // block; a further repair finds nothing and reports AlreadyClean.
            NetworkRepairResponse repaired = service.Answer<NetworkRepairResponse>("netstate.repair");

            Assert.Equal(NetworkRepairOutcome.Restored, repaired.Outcome);
            Assert.Equal(2, repaired.Restored);
            Assert.True(repaired.ChangesAllowed);
            Assert.Equal(0, service.Network.Count);
            Assert.True(service.Answer<NetworkStateStatusResponse>("netstate.status").ChangesAllowed);
            Assert.Equal(NetworkRepairOutcome.AlreadyClean, service.Answer<NetworkRepairResponse>("netstate.repair").Outcome);
            Assert.False(service.Journal().HasFaults);
        }
    }
}
