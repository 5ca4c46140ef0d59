using System;
using System.Linq;
using Brinoto.Contracts.Messages;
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
    public void AFullyEstablishedConnectionIsConnected()
    {
        ConnectionVerdict verdict = ConnectedInvariant.Evaluate(Established());

        Assert.Equal(ConnectionPhase.Connected, verdict.Phase);
        Assert.Equal(ErrorCode.None, verdict.FailureCode);
        Assert.Empty(verdict.UnmetConditions);
        Assert.Empty(verdict.Degradations);
        Assert.False(ConnectedInvariant.IsSecurityCritical(Established()));
    }

    [Fact]
    public void ContainedIpv6AndNetworkDnsDegradeAndCrossTheWireUnderTheirOwnNames()
    {
        ConnectionFacts facts = Established();
        facts.Ipv6 = Ipv6Outcome.Contained;
        facts.NetworkDnsAccepted = true;
        facts.Routes = SubsystemState.Impaired;

        ConnectionVerdict verdict = ConnectedInvariant.Evaluate(facts);

        Assert.Equal(ConnectionPhase.Degraded, verdict.Phase);
        Assert.Equal(ErrorCode.ConnectionDegraded, verdict.FailureCode);
        Assert.Equal(new[] { DegradationCode.NetworkDnsAllowed, DegradationCode.Ipv6Contained, DegradationCode.ExternalModification },
            verdict.Degradations.Select(d => (DegradationCode)(int)d).ToArray());
    }

    [Fact]
    public void StatesAndDnsChoicesKeepTheContractsNumbers()
    {
        foreach (SubsystemReport report in Enum.GetValues(typeof(SubsystemReport)))
        {
            Assert.Equal((int)report, (int)Enum.Parse(typeof(SubsystemState), report.ToString()));
        }
        foreach (DegradationReason reason in Enum.GetValues(typeof(DegradationReason)))
        {
            Assert.Equal(reason.ToString(), ((DegradationCode)(int)reason).ToString());
        }
        foreach (DnsPreferenceMode mode in Enum.GetValues(typeof(DnsPreferenceMode)))
        {
            Assert.Equal(mode.ToString(), ((DnsMode)(int)mode).ToString());
        }
        foreach (DnsTransportPreference transport in Enum.GetValues(typeof(DnsTransportPreference)))
        {
            Assert.Equal(transport.ToString(), ((DnsTransportMode)(int)transport).ToString());
        }
    }

    [Theory]
    [InlineData("engine", ErrorCode.EngineLost)]
    [InlineData("transaction", ErrorCode.TransactionRecoveryRequired)]
    [InlineData("ipv6", ErrorCode.Ipv6LeakRisk)]
    public void AnUnmetConditionFailsTheConnectionWithItsOwnCode(string broken, ErrorCode expected)
    {
        ConnectionFacts facts = Established();
        facts.Ipv6 = Ipv6Outcome.Contained;
        switch (broken)
        {
            case "engine": facts.Engine = SubsystemState.Starting; facts.Verification = SubsystemState.Failed; break;
            case "transaction": facts.TransactionCommitted = false; break;
            case "ipv6": facts.Ipv6 = Ipv6Outcome.Leaking; facts.Engine = SubsystemState.Failed; break;
        }

        ConnectionVerdict verdict = ConnectedInvariant.Evaluate(facts);

        Assert.Equal(ConnectionPhase.Failed, verdict.Phase);
        Assert.Equal(expected, verdict.FailureCode);
        Assert.Equal(broken, verdict.UnmetConditions[0]);
        Assert.Empty(verdict.Degradations);
    }
}
