using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Service.Connection;
using Brinoto.Service.Ipc;
using Xunit;

namespace Brinoto.Tests.Service;

public sealed class ConnectionStateMappingTests
{
    [Fact]
    public void StatusReportCarriesTheStateAndTheFailureStageByName()
    {
        ConnectionFacts facts = new ConnectionFacts { Tunnel = SubsystemState.Failed, Verification = SubsystemState.Healthy };
        ConnectionSnapshot snapshot = new ConnectionSnapshot(ConnectionPhase.RecoveryRequired, "attempt-1", "profile-1", facts, ErrorCode.NetworkRestoreFailed,
            new[] { DegradationReason.NetworkDnsAllowed }, new[] { AnnouncementKind.RecoveryRequired }, null)
        {
            FailureStage = ConnectionPhase.Failed,
            Problem = ProblemKind.NetworkSettingsBlocked,
        };

        // No reconnect information is passed, so Reconnect must stay null.
        ConnectionStatusReport report = ConnectionStatusMapper.ToContract(snapshot, null);

        Assert.Equal((ConnectionState.RecoveryRequired, "RecoveryRequired"), (report.State, report.StateName));
        Assert.Equal(ConnectionState.Failed, report.LastFailure.Stage);
        // The problem crosses the wire as a number that must equal the contract enum's value.
        Assert.Equal((int)ConnectionProblem.NetworkSettingsBlocked, report.LastFailure.Problem);
        Assert.Equal(SubsystemReport.Failed, report.Tunnel);
        // A healthy verification is reported as verified traffic.
        Assert.True(report.TrafficVerified);
        Assert.Equal(new[] { DegradationCode.NetworkDnsAllowed }, report.Degradations);
        Assert.Equal(AnnouncementKind.RecoveryRequired, Assert.Single(report.Announcements).Kind);
        Assert.Null(report.Reconnect);
    }
}
