using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Xunit;

namespace Brinoto.Tests.Core.Connection;

public class ConnectedInvariantTests
{
    // The facts as ConnectionManager writes them once every stage has passed.
    private static ConnectionFacts Established()
    {
        return new ConnectionFacts
        {
            ProfileValidated = true,
            Engine = SubsystemState.Healthy,
            LocalProxy = SubsystemState.Healthy,
            Tunnel = SubsystemState.Healthy,
            Routes = SubsystemState.Healthy,
            Dns = SubsystemState.Healthy,
            ServerBypassValid = true,
            Ipv6 = Ipv6Outcome.NotPresent,
            Verification = SubsystemState.Healthy,
            TransactionCommitted = true,
        };
    }

    [Fact]
    public void ContainedIpv6AndAnImpairedRouteDegradeTheConnection()
    {
        ConnectionFacts facts = Established();
        facts.Ipv6 = Ipv6Outcome.Contained;
        facts.Routes = SubsystemState.Impaired;

        ConnectionVerdict verdict = ConnectedInvariant.Evaluate(facts);

        Assert.Equal(ConnectionPhase.Degraded, verdict.Phase);
        Assert.Equal(ErrorCode.ConnectionDegraded, verdict.FailureCode);
        Assert.Equal(new[] { DegradationReason.Ipv6Contained, DegradationReason.ExternalModification }, verdict.Degradations);
    }

    [Theory]
    [InlineData("engine", ErrorCode.EngineLost)]
    [InlineData("transaction", ErrorCode.TransactionRecoveryRequired)]
    [InlineData("dns", ErrorCode.DnsVerificationFailed)]
    [InlineData("ipv6", ErrorCode.Ipv6LeakRisk)]
    public void AnUnmetConditionFailsTheConnectionWithItsOwnCode(string broken, ErrorCode expected)
    {
        ConnectionFacts facts = Established();
        facts.Ipv6 = Ipv6Outcome.Contained;
        switch (broken)
        {
            case "engine": facts.Engine = SubsystemState.Starting; facts.Verification = SubsystemState.Failed; break;
            case "transaction": facts.TransactionCommitted = false; break;
            case "dns": facts.Dns = SubsystemState.Absent; break;
            case "ipv6": facts.Ipv6 = Ipv6Outcome.Leaking; facts.Engine = SubsystemState.Failed; break;
        }

        ConnectionVerdict verdict = ConnectedInvariant.Evaluate(facts);

        Assert.Equal(ConnectionPhase.Failed, verdict.Phase);
        Assert.Equal(expected, verdict.FailureCode);
        Assert.Equal(broken, verdict.UnmetConditions[0]);
        Assert.Empty(verdict.Degradations);
    }
}
