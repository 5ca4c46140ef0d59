/*
 * Drives the service through its request names to check the connection lifecycle end to end: a
 * connect that changes the network under a journal, connects that come up degraded or fail part
 * way, the connection test, rebuilds after a network change or a resume, and the runtime health
 * monitor on its own. Each test builds a ServiceUnderTest whose network double counts the settings
 * in place and whose machine double records launched processes and fetched addresses. The
 * assertions read those doubles and the journal projection to show that each change was journalled
 * before it was made and was put back afterwards. Several tests end by checking that a disconnect
 * or a rollback leaves Network.Count at zero and no process running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Diagnostics.Logging;
using Brinoto.Platform.Network;
using Brinoto.Service.Connection;
using Brinoto.Service.Ipc;
using Xunit;

namespace Brinoto.Tests.Service.Jobs;

/// <summary>
/// Shares the "Service jobs" xUnit collection with the engine and network-state job tests, so none
/// of these classes run in parallel with each other.
/// </summary>
[Collection("Service jobs")]
public sealed class ConnectionJobsTests
{
    [Fact]
    public void ConnectTunnelsTheMachineUnderTheJournalAndDisconnectPutsEverythingBack()
    {
        using (ServiceUnderTest service = new ServiceUnderTest())
        {
            string profileId = service.AddServer();
            List<bool> journalledFirst = new List<bool>();
            // The hook runs before the network double applies each key and records whether the
            // latest transaction already marks that key's step ApplyStarted, so an all-true list
            // shows every step is journalled before its change is made.
            service.Network.BeforeApply = key => journalledFirst.Add(
                service.Journal().Transactions.Last().Steps.Single(step => step.Key.Equals(key)).Progress == StepProgress.ApplyStarted);

            ConnectionStatusReport connected = service.Connect(profileId);

            Assert.Equal(ConnectionState.Connected, connected.State);
            Assert.Equal(profileId, connected.ProfileId);
            Assert.All(new[] { connected.Engine, connected.LocalProxy, connected.Tunnel, connected.Routes, connected.Dns, connected.Verification },
                part => Assert.Equal(SubsystemReport.Healthy, part));
            Assert.True(connected.TrafficVerified);
            Assert.Equal(AnnouncementKind.ResolversReplaced, Assert.Single(connected.Announcements).Kind);
            Assert.NotEmpty(journalledFirst);
            Assert.All(journalledFirst, Assert.True);
            // Five settings are in place while connected; the degraded connect below, which keeps
            // the network's own resolvers, leaves three.
            Assert.Equal(5, service.Network.Count);

            ConnectionStatusReport status = service.Answer<ConnectionStatusReport>("connection.status");
            Assert.Equal(ConnectionState.Connected, status.State);
            Assert.True(status.BytesReceived > 0);
            Assert.Contains("State: Connected", service.Answer<ConnectionDetailsResponse>("connection.details").Text);

            // A disconnect is expected to remove all five settings, stop every launched process
            // and leave the single transaction Committed, with each step judged NeedsRestore and
            // reverted.
            ConnectionStatusReport disconnected = service.Answer<ConnectionStatusReport>("connection.disconnect");

            Assert.Equal(ConnectionState.Disconnected, disconnected.State);
            Assert.Equal(0, service.Network.Count);
            Assert.All(service.Machine.Processes, process => Assert.False(process.IsRunning));
            JournalProjection journal = service.Journal();
            Assert.False(journal.HasFaults);
            NetworkTransaction transaction = Assert.Single(journal.Transactions);
            Assert.Equal(TransactionState.Committed, transaction.State);
            Assert.All(transaction.Steps, step => Assert.Equal(RecoveryDecision.NeedsRestore, step.Decision));
            Assert.All(transaction.Steps, step => Assert.Equal(StepProgress.Reverted, step.Progress));
        }
    }

    [Fact]
    public void WithTheNetworksOwnNameServersChosenTheConnectionIsDegradedAndSaysSo()
    {
        using (ServiceUnderTest service = new ServiceUnderTest())
        {
            string profileId = service.AddServer();
            // Choosing NetworkDns through dns.set leaves the resolvers alone, so the connect
            // reports Degraded with NetworkDnsAllowed and a NetworkDnsInUse announcement in place
            // of ResolversReplaced, and puts in two fewer settings.
            service.Answer<DnsPreferenceReport>("dns.set", new DnsPreferenceRequest { ManualEnabled = true, Mode = DnsPreferenceMode.NetworkDns });

            ConnectionStatusReport connected = service.Connect(profileId);

            Assert.Equal(ConnectionState.Degraded, connected.State);
            Assert.Equal(AnnouncementKind.NetworkDnsInUse, Assert.Single(connected.Announcements).Kind);
            Assert.Equal(DegradationCode.NetworkDnsAllowed, Assert.Single(connected.Degradations));
            Assert.Equal(3, service.Network.Count);
            Assert.Equal(ConnectionState.Disconnected, service.Answer<ConnectionStatusReport>("connection.disconnect").State);
            Assert.Equal(0, service.Network.Count);
        }
    }

    [Fact]
    public void ATestFetchesItsTargetThroughTheConnectionOnlyAndReadsTheExitOnlyWhenItPasses()
    {
        using (ServiceUnderTest service = new ServiceUnderTest())
        {
            string profileId = service.AddServer();
            ConnectionTestRequest cloudflare = new ConnectionTestRequest { Target = (int)TestTarget.Cloudflare };
            // Before any connect the test request fails with ConnectionTestUnavailable, so a
            // target is never fetched without a connection.
            Assert.Equal(ErrorCode.ConnectionTestUnavailable, service.Call("connection.test", cloudflare).Error.Code);
            service.Connect(profileId);

            ConnectionTestResponse passed = service.Answer<ConnectionTestResponse>("connection.test", cloudflare);

            Assert.True(passed.Succeeded);
            Assert.Equal(204, passed.StatusCode);
            Assert.Equal("cp.cloudflare.com", passed.TargetHost);
            Assert.Equal("198.51.100.7", passed.ExitAddress);
            Assert.Equal("NL", passed.ExitCountry);
            // A passing test fetches exactly two addresses in order: the chosen target, then
            // ConnectionTestTargets.ExitTrace, from which the exit address and country are read.
            Assert.Equal(new[] { new Uri("https://cp.cloudflare.com/generate_204"), ConnectionTestTargets.ExitTrace }, service.Machine.Tested);

            // A local or malformed custom address and an undefined target are refused unfetched.
            Assert.Equal(ErrorCode.ConnectionTestRefused, service.Call("connection.test",
                new ConnectionTestRequest { Target = (int)TestTarget.Custom, CustomUrl = "http://127.0.0.1/admin" }).Error.Code);
            Assert.Equal(ErrorCode.ConnectionTestRefused, service.Call("connection.test", new ConnectionTestRequest { Target = 99 }).Error.Code);
            // Neither refused request reached the machine double, so the fetch count is still two.
            Assert.Equal(2, service.Machine.Tested.Count);

            // With the machine offline the custom target is still fetched but fails, so the exit
            // trace is not read: ExitAddress stays null and only one fetch is added, three in all.
            service.Machine.Online = false;
            ConnectionTestResponse failed = service.Answer<ConnectionTestResponse>("connection.test",
                new ConnectionTestRequest { Target = (int)TestTarget.Custom, CustomUrl = "https://example.org/" });
            Assert.False(failed.Succeeded);
            Assert.Equal("ConnectionTestFailed", failed.FailureCodeName);
            Assert.Null(failed.ExitAddress);
            Assert.Equal(new Uri("https://example.org/"), service.Machine.Tested.Last());
            Assert.Equal(3, service.Machine.Tested.Count);
        }
    }

    [Theory]
    [InlineData(true, ErrorCode.NetworkOperationFailed, ConnectionState.ConfiguringDns)]
    [InlineData(false, ErrorCode.NetVerificationFailed, ConnectionState.Verifying)]
    public void AConnectThatFailsPartWayIsRolledBackAndTheNextOneGoesThrough(bool refuseDns, ErrorCode code, ConnectionState stage)
    {
        using (ServiceUnderTest service = new ServiceUnderTest())
        {
            string profileId = service.AddServer();
            // With refuseDns the double refuses the resolver apply while the machine is online, so
            // the connect stops at ConfiguringDns with NetworkOperationFailed; otherwise every
            // apply succeeds but the machine is offline, so the traffic check fails at Verifying
            // with NetVerificationFailed.
            service.Network.RefuseApply = refuseDns ? NetworkStateKind.Resolver : (NetworkStateKind?)null;
            service.Machine.Online = refuseDns;

            RequestResult result = service.Call("connection.connect", new ConnectRequest { ProfileId = profileId });

            Assert.Equal(code, result.Error.Code);
            // Either way the rollback leaves no setting in place and no process running, and the
            // journal holds one RolledBack transaction with no faults.
            Assert.Equal(0, service.Network.Count);
            Assert.All(service.Machine.Processes, process => Assert.False(process.IsRunning));
            ConnectionStatusReport status = service.Answer<ConnectionStatusReport>("connection.status");
            Assert.Equal(ConnectionState.Failed, status.State);
            Assert.Equal((int)code, status.LastFailure.Code);
            Assert.Equal(stage, status.LastFailure.Stage);
            JournalProjection journal = service.Journal();
            Assert.Empty(journal.Faults);
            Assert.Equal(TransactionState.RolledBack, Assert.Single(journal.Transactions).State);
            if (refuseDns)
            {
                // The one StepFailed record names the resolver step, dns.tunnel.
                JournalRecord failure = service.Host.Coordinator.Journal.Read().Records.Single(r => r.Type == JournalRecordType.StepFailed);
                Assert.Equal("dns.tunnel", failure.StepId);
            }

            // Clearing both faults shows the failed attempt left nothing that blocks the next
            // connect.
            service.Network.RefuseApply = null;
            service.Machine.Online = true;
            Assert.Equal(ConnectionState.Connected, service.Connect(profileId).State);
        }
    }

    [Fact]
    public void AResolverChangeTheHostDoesNotTakeFailsTheConnectAndIsRolledBack()
    {
        using (ServiceUnderTest service = new ServiceUnderTest())
        {
            string profileId = service.AddServer();
            // IgnoreApply models a host that does not take the resolver change; the apply itself
            // raises no error, so the failure surfaces only at verification as
            // NetVerificationFailed.
            service.Network.IgnoreApply = NetworkStateKind.Resolver;

            RequestResult result = service.Call("connection.connect", new ConnectRequest { ProfileId = profileId });

            Assert.Equal(ErrorCode.NetVerificationFailed, result.Error.Code);
            Assert.Equal(0, service.Network.Count);
            Assert.Equal(TransactionState.RolledBack, Assert.Single(service.Journal().Transactions).State);
        }
    }

    [Fact]
    public void AChangedNetworkOrAResumeRebuildsTheConnectionButTheEchoOfItsOwnChangesDoesNot()
    {
        using (ServiceUnderTest service = new ServiceUnderTest())
        {
            ConnectionManager connections = service.Host.Connections;
            string attempt = service.Connect(service.AddServer()).AttemptId;

            // A network change right after the routes went in is the echo of Brinoto's own change.
            connections.NotifyEnvironmentChanged(AnnouncementKind.RebuildingAfterNetworkChange);
            // The 300 ms pause gives a rebuild time to start; an unchanged AttemptId shows a
            // change inside the settling window was taken as an echo and ignored.
            Thread.Sleep(300);
            Assert.Equal(attempt, connections.Snapshot.AttemptId);

            // Once the settling window has passed a change is the world moving; a resume is that
            // at any time.
            Thread.Sleep(new ConnectionTimeouts().OwnNetworkChangeSettling);
            foreach (Action change in new Action[]
            {
                () => connections.NotifyEnvironmentChanged(AnnouncementKind.RebuildingAfterNetworkChange),
                () => service.Host.ReportPowerTransition(PowerTransition.Resumed),
            })
            {
                change();
                // Each change must end Connected under a new AttemptId; Scratch.Until polls
                // because the rebuild completes after the call has returned.
                Assert.True(Scratch.Until(() => connections.Phase == ConnectionPhase.Connected && connections.Snapshot.AttemptId != attempt));
                attempt = connections.Snapshot.AttemptId;
            }

            lock (service.States)
            {
                // The recorded states must include a Reconnecting phase and a rebuilding
                // announcement for each of the two causes.
                Assert.Contains(service.States, state => state.Phase == ConnectionPhase.Reconnecting);
                Assert.Contains(service.States, state => state.Announcements.Contains(AnnouncementKind.RebuildingAfterNetworkChange));
                Assert.Contains(service.States, state => state.Announcements.Contains(AnnouncementKind.RebuildingAfterResume));
            }
            // After two rebuilds the journal holds three transactions: the two that were replaced
            // are fully reverted, while the current one keeps its five settings in place.
            Assert.Equal(5, service.Network.Count);
            JournalProjection journal = service.Journal();
            Assert.Equal(3, journal.Transactions.Count);
            Assert.All(journal.Transactions.Take(2).SelectMany(transaction => transaction.Steps), step => Assert.Equal(StepProgress.Reverted, step.Progress));
        }
    }

    [Fact]
    public void TheHealthMonitorActsAtOnceOnALostPartButOnATrafficCheckOnlyAtTheThirdFailureInARow()
    {
        // Every subsystem healthy and the transaction committed, so the first check finds nothing
        // to raise.
        ConnectionFacts facts = new ConnectionFacts
        {
            ProfileValidated = true, Engine = SubsystemState.Healthy, LocalProxy = SubsystemState.Healthy, Tunnel = SubsystemState.Healthy,
            Routes = SubsystemState.Healthy, Dns = SubsystemState.Healthy, ServerBypassValid = true, Verification = SubsystemState.Healthy,
            TransactionCommitted = true,
        };
        bool readable = true;
        List<HealthTrigger> raised = new List<HealthTrigger>();
        // The fact source throws while readable is false, so a check can also fail by being unable
        // to read the facts.
        using (RuntimeHealthMonitor monitor = new RuntimeHealthMonitor(() => readable ? facts : throw new InvalidOperationException(),
            ConnectionTimeouts.CreateForTests(), new Logger("test", new List<ILogSink>())))
        {
            monitor.Unhealthy += (sender, e) => raised.Add(e.Trigger);

            // Checks run healthy, failed verification, unreadable, failed verification; the list
            // holds a single Periodic only after the fourth, so the unreadable check counts within
            // the run of three.
            monitor.CheckNow();
            facts.Verification = SubsystemState.Failed;
            monitor.CheckNow();
            readable = false;
            monitor.CheckNow();
            readable = true;
            monitor.CheckNow();
            Assert.Equal("Periodic", string.Join(",", raised));
            // A fourth unhealthy check in a row is expected to escalate to Critical.
            monitor.CheckNow();
            Assert.Equal(HealthTrigger.Critical, raised.Last());

            // One healthy check, then a failed verification: the final list shows that check added
            // Periodic again.
            facts.Verification = SubsystemState.Healthy;
            monitor.CheckNow();
            facts.Verification = SubsystemState.Failed;
            monitor.CheckNow();
            Assert.Equal(HealthTrigger.Periodic, raised.Last());
            // A failed tunnel is a lost part, so it raises Critical on its first check without
            // waiting for repeats.
            facts.Tunnel = SubsystemState.Failed;
            monitor.CheckNow();
            Assert.Equal("Periodic,Critical,Periodic,Critical", string.Join(",", raised));
        }
    }
}
