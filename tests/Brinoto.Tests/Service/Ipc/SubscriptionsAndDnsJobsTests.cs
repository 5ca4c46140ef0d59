/*
 * Drives the subscription and DNS IPC methods through IpcHarness. Feeds come from a FeedFetcher
 * stub whose Answers map each URL to a canned SubscriptionFetchResult, and Body turns link lines
 * into the base64 feed text the importer reads. The lifecycle test and the custom DNS test open a
 * second harness over the same TempRoot to check what was written to disk. The refusal tests check
 * that a refused request leaves the stored state as it was.
 */
using System;
using System.Linq;
using System.Text;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Platform.Subscriptions;
using Xunit;

namespace Brinoto.Tests.Service.Ipc;

public sealed class SubscriptionsAndDnsJobsTests
{
    /// <summary>
    /// The token query value must not appear in the masked URL, but it must be stored whole.
    /// </summary>
    private const string Feed = "https://feed.example.org/sub?token=s3cr3t";
    /// <summary>
    /// The expected form of the custom secondary address: every group written out as four digits.
    /// </summary>
    private const string V6 = "2606:4700:4700:0000:0000:0000:0000:1111";
    /// <summary>
    /// Passed as the user-info value with every Body result.
    /// </summary>
    private const string Usage = "upload=1; download=2; total=1000; expire=4102444800";

    /// <summary>
    /// Joins the lines with "\n", encodes them as UTF-8 and then as base64, and wraps the text as a
    /// successful fetch.
    /// </summary>
    private static SubscriptionFetchResult Body(params string[] lines) =>
        SubscriptionFetchResult.Success(Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", lines))), Usage);

    [Fact]
    public void SubscriptionIsAddedRefreshedKeptAndRemoved()
    {
        using var root = new TempRoot();
        var fetcher = new FeedFetcher();
        // Two valid links, then an out-of-range port on the third line.
        fetcher.Answers[Feed] = Body(ProfileLinks.Trojan, ProfileLinks.Vless, "vless://id@vless.example.com:70000");
        string id;
        using (var ipc = IpcHarness.OverFiles(root.Path, fetcher))
        {
            SubscriptionRefreshResponse added = ipc.Ok<SubscriptionRefreshResponse>(IpcMethods.SubscriptionsAdd, new SubscriptionAddRequest { Url = Feed, DisplayName = "Feed" });
            // Two imported and one rejected, and the subscription holds the two imported profiles.
            Assert.Equal((2, 1, 2), (added.Imported, added.Rejected, added.Subscription.ProfileCount));
            Assert.Equal((3, "InvalidPort"), (added.Rejections.Single().LineNumber, added.Rejections.Single().CodeName));
            Assert.DoesNotContain("s3cr3t", added.Subscription.MaskedUrl);
            id = added.Subscription.Id;
            // Every listed profile is tagged as coming from a subscription and carries that
            // subscription's id.
            Assert.All(ipc.Ok<ProfileListResponse>(IpcMethods.ProfilesList).Profiles, p => Assert.Equal(("Subscription", id), (p.Origin, p.SubscriptionId)));

            // A refresh replaces the set by position; a failed one keeps it and its standing.
            fetcher.Answers[Feed] = Body(ProfileLinks.Vmess);
            SubscriptionRefreshResponse refreshed = ipc.Ok<SubscriptionRefreshResponse>(IpcMethods.SubscriptionsRefresh, new SubscriptionIdRequest { SubscriptionId = id });
            // The one-link feed imports one profile and removes one, leaving a single profile
            // where there were two.
            Assert.Equal((1, 1), (refreshed.Imported, refreshed.Removed));
            // The profile id is the subscription id plus a "-1" suffix, and after the refresh that
            // id holds the vmess endpoint.
            Assert.Equal("vmess.example.com", ipc.Host.Profiles.Find(id + "-1").Endpoint.Host);

            // With no answer for the feed, the stub's refresh fails, and the test expects
            // SubscriptionHttpStatus.
            fetcher.Answers.Clear();
            Assert.Equal(ErrorCode.SubscriptionHttpStatus, ipc.Fail(IpcMethods.SubscriptionsRefresh, new SubscriptionIdRequest { SubscriptionId = id }));
            // The failed refresh leaves the profile Active and records the error code name on the
            // subscription summary.
            Assert.Equal(SubscriptionStanding.Active, ipc.Host.Subscriptions.StandingOf(ipc.Host.Profiles.Find(id + "-1")));
            Assert.Equal("SubscriptionHttpStatus", ipc.Ok<SubscriptionListResponse>(IpcMethods.SubscriptionsList).Subscriptions.Single().LastErrorCodeName);
        }

        using (var reloaded = IpcHarness.OverFiles(root.Path, fetcher))
        {
            // The second harness reads the name and profile count back from disk.
            SubscriptionSummary listed = reloaded.Ok<SubscriptionListResponse>(IpcMethods.SubscriptionsList).Subscriptions.Single();
            Assert.Equal(("Feed", 1), (listed.DisplayName, listed.ProfileCount));
            // The stored address is the full URL, token included.
            Assert.Equal(Feed, reloaded.Host.Subscriptions.Find(id).Address.Reveal());

            // Removing the subscription also removes its profiles, so both lists come back empty.
            reloaded.Ok<SubscriptionIdRequest>(IpcMethods.SubscriptionsRemove, new SubscriptionIdRequest { SubscriptionId = id });
            Assert.Empty(reloaded.Ok<SubscriptionListResponse>(IpcMethods.SubscriptionsList).Subscriptions);
            Assert.Empty(reloaded.Ok<ProfileListResponse>(IpcMethods.ProfilesList).Profiles);
        }
    }

    [Fact]
    public void SubscriptionRefusalsCarryTheirOwnCodesAndStoreNothing()
    {
        using var ipc = new IpcHarness();
        // An empty URL is an InvalidRequest, and a URL of over 2048 characters is
        // SubscriptionInvalid.
        Assert.Equal(ErrorCode.InvalidRequest, ipc.Fail(IpcMethods.SubscriptionsAdd, new SubscriptionAddRequest { Url = "" }));
        Assert.Equal(ErrorCode.SubscriptionInvalid, ipc.Fail(IpcMethods.SubscriptionsAdd, new SubscriptionAddRequest { Url = "https://a.example/" + new string('a', 2048) }));
        Assert.Equal(ErrorCode.SubscriptionUnsafeDestination, ipc.Fail(IpcMethods.SubscriptionsAdd, new SubscriptionAddRequest { Url = "https://192.168.1.1/" }));
        // Calls is still 0, so all three requests were refused before any fetch.
        Assert.Equal(0, ipc.Fetcher.Calls);

        // A failed fetch or an unreadable body keeps nothing.
        Assert.Equal(ErrorCode.SubscriptionHttpStatus, ipc.Fail(IpcMethods.SubscriptionsAdd, new SubscriptionAddRequest { Url = Feed }));
        // A successful fetch whose body is not a readable subscription fails as
        // SubscriptionContentInvalid.
        ipc.Fetcher.Answers[Feed] = SubscriptionFetchResult.Success("not a subscription at all");
        Assert.Equal(ErrorCode.SubscriptionContentInvalid, ipc.Fail(IpcMethods.SubscriptionsAdd, new SubscriptionAddRequest { Url = Feed }));
        // Neither failed add left a subscription in the store.
        Assert.Empty(ipc.Host.Subscriptions.All());

        var unknown = new SubscriptionIdRequest { SubscriptionId = "nope" };
        // Refresh and remove report an unknown subscription id as SubscriptionInvalid rather than
        // with a not-found code.
        Assert.Equal(ErrorCode.SubscriptionInvalid, ipc.Fail(IpcMethods.SubscriptionsRefresh, unknown));
        Assert.Equal(ErrorCode.SubscriptionInvalid, ipc.Fail(IpcMethods.SubscriptionsRemove, unknown));
    }

    [Theory]
    [InlineData(DnsPreferenceMode.Automatic, false, true)]
    [InlineData(DnsPreferenceMode.NetworkDns, true, false)]
    public void EachDnsModeIsStoredAndReported(DnsPreferenceMode mode, bool networkDns, bool choosesTransport)
    {
        using var ipc = new IpcHarness();
        // A fresh host has manual DNS off and Automatic in effect.
        DnsPreferenceReport initial = ipc.Ok<DnsPreferenceReport>(IpcMethods.DnsGet);
        Assert.Equal((false, DnsPreferenceMode.Automatic), (initial.ManualEnabled, initial.EffectiveMode));
        // The presets are listed in this order.
        Assert.Equal(new[] { "Cloudflare", "Google", "Quad9" }, initial.Presets.Select(p => p.Mode.ToString()));

        DnsPreferenceReport set = ipc.Ok<DnsPreferenceReport>(IpcMethods.DnsSet, new DnsPreferenceRequest { ManualEnabled = true, Mode = mode, Transport = DnsTransportPreference.Tcp });
        DnsPreferenceReport read = ipc.Ok<DnsPreferenceReport>(IpcMethods.DnsGet);
        // The report from set serializes exactly like a later get, so set answers with what it
        // stored.
        Assert.Equal(IpcJson.Serialize(set), IpcJson.Serialize(read));
        Assert.Equal((mode, mode.ToString(), networkDns, choosesTransport), (read.EffectiveMode, read.ModeName, read.PermitsNetworkDns, read.ChoosesTransport));
        // Tcp is requested in both cases: Automatic honours it, while NetworkDns does not choose
        // the transport and reports Automatic.
        Assert.Equal(choosesTransport ? DnsTransportPreference.Tcp : DnsTransportPreference.Automatic, read.EffectiveTransport);
        // The host's current mode is a different enum type, compared here through its integer
        // value, so the two enums must keep matching numbers for this to hold.
        Assert.Equal(mode, (DnsPreferenceMode)(int)ipc.Host.DnsPreferences.Current.EffectiveMode);
    }

    [Fact]
    public void CustomServersSurviveAReloadFromDnsJson()
    {
        using var root = new TempRoot();
        using (var ipc = IpcHarness.OverFiles(root.Path))
        {
            // The primary has spaces around it and the secondary uses the :: shorthand, so the set
            // reply shows how each is rewritten.
            DnsPreferenceReport set = ipc.Ok<DnsPreferenceReport>(IpcMethods.DnsSet, new DnsPreferenceRequest
            {
                ManualEnabled = true, Mode = DnsPreferenceMode.Custom, CustomPrimary = " 9.9.9.9 ", CustomSecondary = "2606:4700:4700::1111", Transport = DnsTransportPreference.UdpThenTcp
            });
            // Addresses are reported in their canonical, unabbreviated form.
            Assert.Equal(("9.9.9.9", V6), (set.CustomPrimary, set.CustomSecondary));
        }
        // The preferences are written to dns.json under the root, and the next harness reads them
        // back from that file.
        Assert.True(System.IO.File.Exists(System.IO.Path.Combine(root.Path, "dns.json")));
        using (var reloaded = IpcHarness.OverFiles(root.Path))
        {
            DnsPreferenceReport read = reloaded.Ok<DnsPreferenceReport>(IpcMethods.DnsGet);
            // Every field set before the reload comes back, including the UdpThenTcp transport.
            Assert.Equal((true, DnsPreferenceMode.Custom, "9.9.9.9", V6, DnsTransportPreference.UdpThenTcp),
                (read.ManualEnabled, read.Mode, read.CustomPrimary, read.CustomSecondary, read.EffectiveTransport));
        }
    }

    [Theory]
    [InlineData(DnsPreferenceMode.Custom, "127.0.0.1", 0)]
    [InlineData(DnsPreferenceMode.Custom, "dns.example", 0)]
    [InlineData(DnsPreferenceMode.Custom, null, 0)]
    [InlineData((DnsPreferenceMode)9, null, 0)]
    [InlineData(DnsPreferenceMode.Google, null, 9)]
    public void RefusedDnsChoicesLeaveTheStoredOne(DnsPreferenceMode mode, string? primary, int transport)
    {
        using var ipc = new IpcHarness();
        // Quad9 is stored first so that each refusal can be checked against it.
        ipc.Ok<DnsPreferenceReport>(IpcMethods.DnsSet, new DnsPreferenceRequest { ManualEnabled = true, Mode = DnsPreferenceMode.Quad9 });
        // The refused cases are a loopback custom address, a host name, a missing custom primary,
        // a mode cast from 9 and a transport cast from 9.
        Assert.Equal(ErrorCode.DnsPreferenceRejected, ipc.Fail(IpcMethods.DnsSet,
            new DnsPreferenceRequest { ManualEnabled = true, Mode = mode, CustomPrimary = primary, Transport = (DnsTransportPreference)transport }));
        // The stored Quad9 choice survives the refused request.
        Assert.Equal(DnsPreferenceMode.Quad9, ipc.Ok<DnsPreferenceReport>(IpcMethods.DnsGet).EffectiveMode);
    }
}
