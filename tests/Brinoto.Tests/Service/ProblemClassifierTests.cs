/*
 * Pins the order in which ProblemClassifier turns failure evidence into a ProblemKind. A code that
 * names its cause decides alone; a verification failure through the server is explained by the
 * direct probe, then the subscription standing, then whether the proxy carried traffic. Server
 * codes stand when no probe result is known, and a code that names no cause falls back to the
 * stage.
 */
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Service.Connection;
using Xunit;

namespace Brinoto.Tests.Service;

public sealed class ProblemClassifierTests
{
    /// <summary>
    /// The defaults describe evidence with nothing known beyond the code: Verifying stage, Unknown
    /// probe, no proxy result and no subscription.
    /// </summary>
    private static FailureEvidence Evidence(ErrorCode code, ConnectionPhase stage = ConnectionPhase.Verifying,
        ServerProbeOutcome probe = ServerProbeOutcome.Unknown, bool? proxyCarried = null,
        SubscriptionStanding standing = SubscriptionStanding.NotApplicable)
    {
        return new FailureEvidence { Code = code, Stage = stage, ServerProbe = probe, ProxyCarriedTraffic = proxyCarried, Subscription = standing };
    }

    [Theory]
    [InlineData(ErrorCode.OperationCancelled, ProblemKind.None)]
    [InlineData(ErrorCode.ForeignTunnelDetected, ProblemKind.OtherVpnInTheWay)]
    [InlineData(ErrorCode.DefaultRouteNotFound, ProblemKind.NoInternet)]
    [InlineData(ErrorCode.EndpointResolutionFailed, ProblemKind.ServerNameNotFound)]
    [InlineData(ErrorCode.TunnelReadinessTimedOut, ProblemKind.AdapterOrRouteProblem)]
    [InlineData(ErrorCode.ElevationRequired, ProblemKind.NetworkSettingsBlocked)]
    [InlineData(ErrorCode.EngineCrashed, ProblemKind.ConnectionProgramFailed)]
    public void CodeThatNamesItsCauseDecidesWhateverElseIsKnown(ErrorCode code, ProblemKind expected)
    {
        // Every other field points at some other cause, so a matching result shows the code
        // outranks all of them.
        FailureEvidence evidence = Evidence(code, ConnectionPhase.Verifying, ServerProbeOutcome.FailedUnreachable, true, SubscriptionStanding.Expired);

        Assert.Equal(expected, ProblemClassifier.Classify(evidence));
    }

    [Theory]
    [InlineData(ServerProbeOutcome.FailedUnreachable, null, SubscriptionStanding.Expired, ProblemKind.ServerUnreachable)]
    [InlineData(ServerProbeOutcome.FailedConnectionRefused, null, SubscriptionStanding.Active, ProblemKind.ServerPortClosed)]
    [InlineData(ServerProbeOutcome.Reachable, true, SubscriptionStanding.Expired, ProblemKind.AccountExpired)]
    [InlineData(ServerProbeOutcome.Reachable, null, SubscriptionStanding.QuotaExhausted, ProblemKind.QuotaExhausted)]
    [InlineData(ServerProbeOutcome.Reachable, true, SubscriptionStanding.Active, ProblemKind.NoInternetThroughTunnel)]
    [InlineData(ServerProbeOutcome.Reachable, null, SubscriptionStanding.NotApplicable, ProblemKind.ServerRefusedTraffic)]
    [InlineData(ServerProbeOutcome.InconclusiveTimedOut, null, SubscriptionStanding.Unknown, ProblemKind.None)]
    public void FailureThroughTheServerIsExplainedByTheDirectCheckThenTheAccountThenTheTraffic(ServerProbeOutcome probe, bool? proxyCarried, SubscriptionStanding standing, ProblemKind expected)
    {
        // An unreachable or refused probe outranks an expired account; with a reachable server an
        // expired or exhausted account decides; with an active account, carried proxy traffic
        // means no internet behind the tunnel, while no proxy result means the server refused; an
        // inconclusive probe with unknown standing yields None.
        Assert.True(ProblemClassifier.BenefitsFromServerProbe(ErrorCode.ConnectivityVerificationFailed));

        Assert.Equal(expected, ProblemClassifier.Classify(Evidence(ErrorCode.ConnectivityVerificationFailed, ConnectionPhase.Verifying, probe, proxyCarried, standing)));
    }

    [Theory]
    [InlineData(ErrorCode.ServerUnreachable, ProblemKind.ServerUnreachable)]
    [InlineData(ErrorCode.ConnectionRefused, ProblemKind.ServerPortClosed)]
    [InlineData(ErrorCode.TlsHandshakeFailed, ProblemKind.ServerRefusedTraffic)]
    public void WithoutADirectCheckTheCodeOfAServerFailureStands(ErrorCode code, ProblemKind expected)
    {
        // The helper leaves the probe Unknown, so each row shows the code's own reading being
        // kept.
        Assert.Equal(expected, ProblemClassifier.Classify(Evidence(code)));
    }

    [Theory]
    [InlineData(ConnectionPhase.WaitingForEngine, ProblemKind.ConnectionProgramFailed)]
    [InlineData(ConnectionPhase.ConfiguringRoutes, ProblemKind.AdapterOrRouteProblem)]
    [InlineData(ConnectionPhase.Preparing, ProblemKind.None)]
    public void CodeThatNamesNoCauseIsPlacedByTheStage(ConnectionPhase stage, ProblemKind expected)
    {
        // Unexpected names no cause, so the stage picks the kind, and Preparing yields None.
        Assert.Equal(expected, ProblemClassifier.Classify(Evidence(ErrorCode.Unexpected, stage)));
    }
}
