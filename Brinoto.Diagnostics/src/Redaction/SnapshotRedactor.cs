using System.Collections.Generic;
using System.Net;
using Brinoto.Core.Diagnostics;
using Brinoto.Core.Subscriptions;

namespace Brinoto.Diagnostics.Redaction;

/// <summary>
/// Masks a network snapshot before it is shared: hardware (MAC) addresses, public IP addresses
/// and the system proxy's strings. Private, loopback, link-local and multicast addresses, interface
/// indexes, metrics and prefix lengths stay, so the routing picture still reads. A stateless static
/// utility that changes the snapshot in place.
/// </summary>
public static class SnapshotRedactor
{
    public static void Redact(NetworkSnapshot snapshot)
    {
        foreach (AdapterSnapshot adapter in snapshot.Adapters)
        {
            // A hardware address names the machine itself, so it is masked whatever it is; an
            // adapter without one keeps showing that it has none.
            if (!string.IsNullOrEmpty(adapter.PhysicalAddress))
            {
                adapter.PhysicalAddress = SupportTextRedactor.AddressPlaceholder;
            }

            MaskPublic(adapter.UnicastAddresses);
            MaskPublic(adapter.GatewayAddresses);
            MaskPublic(adapter.DnsAddresses);
        }

        foreach (RouteSnapshot route in snapshot.Routes)
        {
            route.DestinationPrefix = MaskIfPublic(route.DestinationPrefix);
            route.NextHop = MaskIfPublic(route.NextHop);
        }

        // The proxy strings go through the support text rules: addresses, host names and URLs in
        // them are masked, while a loopback proxy (the residue a local tool leaves) stays readable.
        // Null stays null, so "not configured" still reads as such.
        SystemProxySnapshot? proxy = snapshot.SystemProxy;
        if (proxy != null)
        {
            proxy.WinInetProxyServer = MaskText(proxy.WinInetProxyServer);
            proxy.WinInetProxyBypass = MaskText(proxy.WinInetProxyBypass);
            proxy.WinInetAutoConfigUrl = MaskText(proxy.WinInetAutoConfigUrl);
            proxy.WinHttpProxy = MaskText(proxy.WinHttpProxy);
            proxy.WinHttpProxyBypass = MaskText(proxy.WinHttpProxyBypass);
        }
    }

    private static void MaskPublic(IList<string> addresses)
    {
        for (int i = 0; i < addresses.Count; i++)
        {
            addresses[i] = MaskIfPublic(addresses[i]);
        }
    }

    private static string? MaskIfPublic(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // A value that is not a plain address (a prefix written with its length, say) is masked by
        // the support text rules, which mask every address in it but loopback.
        IPAddress address;
        if (!IPAddress.TryParse(value, out address))
        {
            return SupportTextRedactor.Redact(value);
        }

        return SubscriptionDestinationPolicy.IsPubliclyRoutable(address) ? SupportTextRedactor.AddressPlaceholder : value;
    }

    private static string? MaskText(string? value)
    {
        return value == null ? null : SupportTextRedactor.Redact(value);
    }
}
