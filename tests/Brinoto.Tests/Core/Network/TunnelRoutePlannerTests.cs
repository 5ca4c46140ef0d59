using System.Collections.Generic;
using System.Linq;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Xunit;

namespace Brinoto.Tests.Core.Network;

public class TunnelRoutePlannerTests
{
    private static readonly NetworkInterfaceId Ethernet = new NetworkInterfaceId(0x10, null);
    private static readonly NetworkInterfaceId Tunnel = new NetworkInterfaceId(0x99, null);
    private static readonly NetworkAddress TunnelGateway = NetworkAddress.Parse("100.87.0.1");

    private static NetworkUnderlay Underlay(bool ipv6, bool foreign = false)
    {
        var ethernet = new UnderlayInterface(Ethernet, "Ethernet", true, foreign, false);
        ethernet.AddOnLinkPrefix(NetworkAddress.Parse("192.168.1.0"), 24);
        var routes = new List<UnderlayDefaultRoute>
        {
            new UnderlayDefaultRoute(Ethernet, NetworkAddress.Parse("192.168.1.1"), 25),
        };
        if (ipv6) routes.Add(new UnderlayDefaultRoute(Ethernet, NetworkAddress.Parse("fe80::1"), 25));
        return new NetworkUnderlay(new[] { ethernet, new UnderlayInterface(Tunnel, "Brinoto", true, false, true) }, routes);
    }

    private static TunnelPlanRequest Request(NetworkUnderlay underlay, Ipv6TunnelPolicy policy = Ipv6TunnelPolicy.NativeTunnelOrBypass)
    {
        var request = new TunnelPlanRequest(underlay, Tunnel, TunnelGateway)
        {
            Ipv6Policy = policy,
            Resolvers = ResolverPlan.Replace(NetworkAddress.Parse("1.1.1.1"), "Cloudflare answered through the tunnel.", rejectedLocal: false),
        };
        request.ServerAddresses.Add(NetworkAddress.Parse("203.0.113.10"));
        request.ServerAddresses.Add(NetworkAddress.Parse("203.0.113.10"));
        request.ServerAddresses.Add(NetworkAddress.Parse("192.168.1.20"));
        return request;
    }

    [Fact]
    public void Ipv4OnlyHostGetsBypassRoutesBeforeCaptureAndResolversLast()
    {
        TunnelPlanResult result = TunnelRoutePlanner.Build(Request(Underlay(ipv6: false)));

        Assert.True(result.Succeeded, result.Detail);
        Assert.Equal(Ipv6Outcome.NotPresent, result.Ipv6);
        Assert.False(result.IsDegraded);
        Assert.Equal(Ethernet, result.BypassInterface);
        Assert.Equal(new[] { "bypass.0", "bypass.1", "capture4.lower", "capture4.upper", "dns.tunnel", "dns.underlay.0" },
            result.Plan.Steps.Select(s => s.StepId));
        Assert.Contains("Cloudflare answered through the tunnel.", result.Announcements);

        // The keys and values read back the way the route and resolver providers read them.
        PlannedNetworkStep bypass = result.Plan.Steps[0];
        Assert.True(NetworkStateVocabulary.TryReadInterface(bypass.Key, out NetworkInterfaceId egress));
        Assert.True(NetworkStateVocabulary.TryReadRoutePrefix(bypass.Key, out NetworkAddress destination, out int length));
        Assert.Equal(Ethernet, egress);
        Assert.Equal("203.0.113.10/32", destination.Canonical + "/" + length);
        Assert.Equal("192.168.1.1", bypass.Desired.Find("nexthop"));
        // A server on the local network is reached directly, not through the gateway.
        Assert.Equal("0.0.0.0", result.Plan.Steps[1].Desired.Find("nexthop"));

        PlannedNetworkStep upper = result.Plan.Steps[3];
        Assert.True(NetworkStateVocabulary.TryReadRoutePrefix(upper.Key, out NetworkAddress half, out int halfLength));
        Assert.Equal("128.0.0.0/1", half.Canonical + "/" + halfLength);
        Assert.Equal(TunnelGateway.Canonical, upper.Desired.Find("nexthop"));

        PlannedNetworkStep dns = result.Plan.Steps[5];
        Assert.True(NetworkStateVocabulary.TryReadFamily(dns.Key, out AddressFamily family));
        Assert.Equal(AddressFamily.Ipv4, family);
        Assert.False(NetworkStateVocabulary.IsDhcpResolvers(dns.Desired));
        Assert.Equal("1.1.1.1", NetworkStateVocabulary.ReadResolvers(dns.Desired).Single().Canonical);
        // What the resolver provider observes after applying matches what was asked for.
        Assert.True(NetworkStateVocabulary.DnsValue(AddressFamily.Ipv4, new[] { NetworkAddress.Parse("1.1.1.1") }, false)
            .Matches(dns.Desired));
    }

    [Theory]
    [InlineData(Ipv6TunnelPolicy.NativeTunnelOrBypass, true, Ipv6Outcome.Contained, ErrorCode.None)]
    [InlineData(Ipv6TunnelPolicy.Contain, true, Ipv6Outcome.Contained, ErrorCode.None)]
    [InlineData(Ipv6TunnelPolicy.Carry, false, Ipv6Outcome.Leaking, ErrorCode.Ipv6LeakRisk)]
    [InlineData(Ipv6TunnelPolicy.Ignore, false, Ipv6Outcome.Leaking, ErrorCode.Ipv6LeakRisk)]
    public void HostWithIpv6NeverLeavesItOutsideTheTunnel(Ipv6TunnelPolicy policy, bool built, Ipv6Outcome outcome, ErrorCode code)
    {
        TunnelPlanResult result = TunnelRoutePlanner.Build(Request(Underlay(ipv6: true), policy));

        Assert.Equal(built, result.Succeeded);
        Assert.Equal(outcome, result.Ipv6);
        Assert.Equal(code, result.FailureCode);
        if (built)
        {
            Assert.True(result.IsDegraded);
            List<string> ids = result.Plan.Steps.Select(s => s.StepId).ToList();
            Assert.True(ids.IndexOf("capture4.upper") < ids.IndexOf("capture6.lower"));
            PlannedNetworkStep held = result.Plan.Steps.Single(s => s.StepId == "capture6.upper");
            Assert.Equal(NetworkStateKind.Ipv6DefaultRoute, held.Key.Kind);
            Assert.Equal("fe80:0000:0000:0000:0000:0000:0000:0001", held.Desired.Find("nexthop"));
        }
    }

    [Fact]
    public void UnsafeUnderlaysAreRefusedWithoutAPlan()
    {
        NetworkUnderlay noRoute = new NetworkUnderlay(new[] { new UnderlayInterface(Ethernet, "Ethernet", true, false, false) },
            new UnderlayDefaultRoute[0]);
        TunnelPlanResult refused = TunnelRoutePlanner.Build(Request(noRoute));
        Assert.Null(refused.Plan);
        Assert.Equal(ErrorCode.NoDefaultRoute, refused.FailureCode);

        TunnelPlanResult foreign = TunnelRoutePlanner.Build(Request(Underlay(ipv6: false, foreign: true)));
        Assert.Null(foreign.Plan);
        Assert.Equal(ErrorCode.NetworkConflict, foreign.FailureCode);
    }
}
