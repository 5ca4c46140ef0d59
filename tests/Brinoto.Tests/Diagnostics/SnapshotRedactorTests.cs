using Brinoto.Core.Diagnostics;
using Brinoto.Diagnostics.Redaction;
using Xunit;

namespace Brinoto.Tests.Diagnostics;

public class SnapshotRedactorTests
{
    [Theory]
    [InlineData("2a00:1450:4001:80b::200e", "[address]")]
    [InlineData("198.51.100.7/32", "[address]/32")]
    [InlineData("fe80::1%2", "fe80::1%2")]
    public void PublicAddressesAreMaskedAndLocalOnesKept(string address, string expected)
    {
        var snapshot = new NetworkSnapshot();
        var adapter = new AdapterSnapshot();
        adapter.UnicastAddresses.Add(address);
        adapter.DnsAddresses.Add(address);
        snapshot.Adapters.Add(adapter);
        snapshot.Routes.Add(new RouteSnapshot { DestinationPrefix = address, NextHop = address });

        SnapshotRedactor.Redact(snapshot);

        Assert.Equal(expected, adapter.UnicastAddresses[0]);
        Assert.Equal(expected, adapter.DnsAddresses[0]);
        Assert.Equal(expected, snapshot.Routes[0].DestinationPrefix);
        Assert.Equal(expected, snapshot.Routes[0].NextHop);
    }

    [Fact]
    public void MacAddressesAndProxyStringsAreMasked()
    {
        var snapshot = new NetworkSnapshot
        {
            SystemProxy = new SystemProxySnapshot
            {
                WinInetProxyEnabled = true,
                WinInetProxyServer = "http=10.0.0.5:3128;https=proxy.contoso.example:3128",
                WinInetProxyBypass = "<local>",
                WinInetAutoConfigUrl = "http://wpad.contoso.example/wpad.dat",
                WinHttpAccessType = "NamedProxy",
                WinHttpProxy = "127.0.0.1:51080",
            }
        };
        snapshot.Adapters.Add(new AdapterSnapshot { PhysicalAddress = "00-15-5D-01-02-03" });
        snapshot.Adapters.Add(new AdapterSnapshot { PhysicalAddress = null });
        snapshot.Routes.Add(new RouteSnapshot { DestinationPrefix = "0.0.0.0", NextHop = null, InterfaceIndex = 7, Metric = 25 });

        SnapshotRedactor.Redact(snapshot);

        Assert.Equal("[address]", snapshot.Adapters[0].PhysicalAddress);
        Assert.Null(snapshot.Adapters[1].PhysicalAddress);
        Assert.Null(snapshot.Routes[0].NextHop);
        Assert.Equal(7, snapshot.Routes[0].InterfaceIndex);
        SystemProxySnapshot proxy = snapshot.SystemProxy;
        Assert.Equal("http=[address]:3128;https=[address]:3128", proxy.WinInetProxyServer);
        Assert.Equal("<local>", proxy.WinInetProxyBypass);
        Assert.Equal("[url]", proxy.WinInetAutoConfigUrl);
        Assert.Equal("NamedProxy", proxy.WinHttpAccessType);
        Assert.Equal("127.0.0.1:51080", proxy.WinHttpProxy);
        Assert.Null(proxy.WinHttpProxyBypass);
    }
}
