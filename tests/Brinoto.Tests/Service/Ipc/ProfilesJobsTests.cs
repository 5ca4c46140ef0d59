/*
 * Drives the profile IPC methods end to end through IpcHarness. It sends typed requests, asserts
 * on the typed replies or on the ErrorCode of a refusal, then checks the host's profile store
 * directly. Each test builds its own harness, and the library test uses IpcHarness.OverFiles on a
 * TempRoot, then opens a second harness over the same directory to see what the first left on
 * disk. The probe test binds real loopback listeners so reachability is measured against an open
 * port and a refused one. Paste is shared input that mixes valid links, one out-of-range port and
 * one subscription address.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Core.Profiles;
using Xunit;

namespace Brinoto.Tests.Service.Ipc;

public sealed class ProfilesJobsTests
{
    /// <summary>
    /// The appended vless line carries port 70000, above the TCP maximum of 65535, and the tests
    /// expect it rejected as InvalidPort; the https line is a subscription address and is counted
    /// apart from configurations.
    /// </summary>
    private static readonly string Paste = string.Join("\n", ProfileLinks.All)
        + "\nvless://id@vless.example.com:70000\nhttps://feed.example.org/sub?token=1";

    [Fact]
    public void ScanAndPreviewWriteNothing()
    {
        using var ipc = new IpcHarness();
        ProfileScanResponse scan = ipc.Ok<ProfileScanResponse>(IpcMethods.ProfilesScan, new ProfileLinkRequest { Link = Paste });
        Assert.Equal(6, scan.Configurations);
        Assert.Equal(new[] { "https://feed.example.org/sub?token=1" }, scan.SubscriptionAddresses);

        ProfilePreview preview = ipc.Ok<ProfilePreview>(IpcMethods.ProfilesPreview, new ProfileLinkRequest { Link = ProfileLinks.Vless });
        Assert.True(preview.Accepted);
        Assert.Equal(("Vless", "Grpc", "Reality", "vless.example.com", 8443), (preview.Protocol, preview.Transport, preview.Security, preview.Server, preview.Port));
        Assert.Equal(ProfileCompatibility.Supported, preview.Compatibility);

        ProfilePreview refused = ipc.Ok<ProfilePreview>(IpcMethods.ProfilesPreview, new ProfileLinkRequest { Link = "vless://id@vless.example.com:70000" });
        Assert.False(refused.Accepted);
        Assert.Equal(ErrorCode.InvalidPort.ToString(), refused.RejectionCodeName);
        // Neither the scan nor either preview stored anything, not even the accepted link.
        Assert.Equal(0, ipc.Host.Profiles.Count);
    }

    [Fact]
    public void AddTakesOneLinkOrAPasteOfEveryKind()
    {
        using var ipc = new IpcHarness();
        ProfileImportResponse one = ipc.Ok<ProfileImportResponse>(IpcMethods.ProfilesAdd, new ProfileLinkRequest { Link = ProfileLinks.Vmess });
        Assert.Equal(1, one.Imported);
        // One link imports as one profile with Origin "Manual", and the tuple checks the protocol,
        // transport and security names parsed from the vmess link.
        Assert.Equal(("Vmess", "WebSocket", "Tls", "Manual"), (one.Added[0].Protocol, one.Added[0].Transport, one.Added[0].Security, one.Added[0].Origin));

        // The vmess link is already stored, so it is a duplicate; the bad port is rejected on its
        // own line.
        ProfileImportResponse many = ipc.Ok<ProfileImportResponse>(IpcMethods.ProfilesAdd, new ProfileLinkRequest { Link = Paste });
        // ServerLabel is host:port, and an IPv6 host is wrapped in brackets so its port stays
        // unambiguous.
        Assert.Equal(new[] { "ss.example.com:8388", "[2001:db8::7]:443", "trojan.example.com:443", "vless.example.com:8443" }, many.Added.Select(a => a.ServerLabel));
        Assert.Equal(1, many.Duplicates);
        ImportRejection rejection = Assert.Single(many.Rejections);
        // Four added, one duplicate and one rejected account for all six configuration lines, and
        // LineNumber counts from 1, so the port line is the sixth.
        Assert.Equal((6, "InvalidPort"), (rejection.LineNumber, rejection.CodeName));
        // Five stored: the vmess from the first call plus the four new servers; the duplicate is
        // not stored again and the subscription address is not a profile.
        Assert.Equal(5, ipc.Host.Profiles.Count);
    }

    [Fact]
    public void AMalformedVmessLineIsRejectedAndTheRestOfThePasteImported()
    {
        using var ipc = new IpcHarness();
        // A good trojan line is followed by a vmess line that the importer rejects as
        // MalformedLink, which shows that a bad line does not stop the import of the line before
        // it.
        ProfileImportResponse added = ipc.Ok<ProfileImportResponse>(IpcMethods.ProfilesAdd,
            new ProfileLinkRequest { Link = "trojan://pw@s2.example.com:443#ok\nvmess://eyJhIjp7MSwyXSwiYWRkIjoiaCJ9" });
        Assert.Equal("s2.example.com:443", Assert.Single(added.Added).ServerLabel);
        ImportRejection rejection = Assert.Single(added.Rejections);
        Assert.Equal((2, "MalformedLink"), (rejection.LineNumber, rejection.CodeName));
    }

    [Fact]
    public void TheLibraryIsEditedAndKeptInTheEncryptedStore()
    {
        using var root = new TempRoot();
        string id;
        using (var ipc = IpcHarness.OverFiles(root.Path))
        {
            // OverFiles makes the store write under root.Path, so the reload at the end reads what
            // these requests changed.
            ipc.Ok<ProfileImportResponse>(IpcMethods.ProfilesAdd, new ProfileLinkRequest { Link = ProfileLinks.Trojan + "\n" + ProfileLinks.Vless });
            ProfileListResponse list = ipc.Ok<ProfileListResponse>(IpcMethods.ProfilesList);
            Assert.All(list.Profiles, p => Assert.Equal(ProfileCompatibility.Supported, p.Compatibility));
            id = list.Profiles.Single(p => p.Protocol == "Trojan").Id;

            ProfileEditable described = ipc.Ok<ProfileEditable>(IpcMethods.ProfilesDescribe, new ProfileIdRequest { ProfileId = id });
            Assert.True(described.HasPassword);
            Assert.Equal(("front.example.com", "/ws"), (described.ServerName, described.Path));
            Assert.Contains("WebSocket", described.AvailableTransports);
            // Describe only reports that a password exists; the serialized reply must not contain
            // the stored password text.
            Assert.DoesNotContain("p@ss", IpcJson.Serialize(described));

            // The editor sends the whole form back, pre-filled from describe.
            var update = new ProfileUpdateRequest { ProfileId = id, DisplayName = "Edited", Host = "edge.example.net", Port = 8443, ServerName = described.ServerName, Path = described.Path, PasswordAction = SecretAction.Replace, Password = "n3w" };
            // The request leaves Transport unset, yet the reply still reports WebSocket, so an
            // update keeps the stored transport.
            ProfileEditable edited = ipc.Ok<ProfileEditable>(IpcMethods.ProfilesUpdate, update);
            Assert.Equal(("edge.example.net", 8443, "WebSocket", "/ws"), (edited.Host, edited.Port, edited.Transport, edited.Path));
            // SecretAction.Replace stores the new password, which is read back through the store
            // because the reply never exposes it.
            Assert.Equal("n3w", ipc.Host.Profiles.Find(id).Credentials.Password.Reveal());

            // Duplicate appends " (copy)" to the current name, marks the copy Manual and gives it
            // its own ProfileId, which is used below.
            ProfileEditable copy = ipc.Ok<ProfileEditable>(IpcMethods.ProfilesDuplicate, new ProfileIdRequest { ProfileId = id });
            Assert.Equal(("Edited (copy)", "Manual"), (copy.DisplayName, copy.Origin));
            // The same form is reused for the copy. With SecretAction.Clear only the copy loses
            // its password, and the original keeps "n3w", as the reload confirms.
            update.ProfileId = copy.ProfileId;
            update.DisplayName = copy.DisplayName;
            update.PasswordAction = SecretAction.Clear;
            Assert.False(ipc.Ok<ProfileEditable>(IpcMethods.ProfilesUpdate, update).HasPassword);

            // The name ends with U+202E, a right-to-left override; the reload expects plain
            // "Renamed", so the control character does not survive into the stored name.
            ipc.Ok<ProfileIdRequest>(IpcMethods.ProfilesRename, new ProfileRenameRequest { ProfileId = id, DisplayName = "Renamed\u202E" });
            string vless = list.Profiles.Single(p => p.Protocol == "Vless").Id;
            // Remove answers with the id of the profile it removed.
            Assert.Equal(vless, ipc.Ok<ProfileIdRequest>(IpcMethods.ProfilesRemove, new ProfileIdRequest { ProfileId = vless }).ProfileId);
        }

        // A fresh host over the same files reads back exactly what the requests left.
        using (var reloaded = IpcHarness.OverFiles(root.Path))
        {
            // Sorting by DisplayName fixes the order: "Edited (copy)" comes before "Renamed", so
            // stored[0] is the copy and stored[1] the original, and the removed vless profile is
            // gone.
            Profile[] stored = reloaded.Host.Profiles.All().OrderBy(p => p.DisplayName).ToArray();
            Assert.Equal(new[] { "Edited (copy)", "Renamed" }, stored.Select(p => p.DisplayName));
            Assert.True(stored[0].Credentials.Password.IsEmpty);
            Assert.Equal(("n3w", "edge.example.net"), (stored[1].Credentials.Password.Reveal(), stored[1].Endpoint.Host));
        }
    }

    [Fact]
    public void ProbeAndMeasureReachListenersAndTheListShowsTheLatency()
    {
        // open keeps listening for the whole test; closed is started only so the OS assigns a free
        // port, then stopped at once so that connecting to closedPort is refused.
        var open = new TcpListener(IPAddress.Loopback, 0);
        open.Start();
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int openPort = ((IPEndPoint)open.LocalEndpoint).Port, closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        try
        {
            using var ipc = new IpcHarness();
            ipc.Ok<ProfileImportResponse>(IpcMethods.ProfilesAdd, new ProfileLinkRequest
            {
                Link = $"trojan://pw@127.0.0.1:{openPort}#open\ntrojan://pw@127.0.0.1:{closedPort}#closed"
            });
            string openId = ipc.Host.Profiles.All().Single(p => p.DisplayName == "open").Id;
            string closedId = ipc.Host.Profiles.All().Single(p => p.DisplayName == "closed").Id;

            LatencyResponse probed = ipc.Ok<LatencyResponse>(IpcMethods.ProfilesProbe, new ProfileIdRequest { ProfileId = openId });
            Assert.True(probed.Reachable);
            // The latency a probe measures is kept and shown on the profile list.
            Assert.Equal(probed.Milliseconds, ipc.Ok<ProfileListResponse>(IpcMethods.ProfilesList).Profiles.Single(p => p.Id == openId).LatencyMilliseconds);

            MeasureAllResponse all = ipc.Ok<MeasureAllResponse>(IpcMethods.ProfilesMeasure);
            // Both profiles are considered and none is left unmeasured; the unreachable one still
            // gets a result, with Reachable false and null Milliseconds.
            Assert.Equal((2, 0), (all.Considered, all.Unmeasured));
            Assert.True(all.Results.Single(r => r.ProfileId == openId).Reachable);
            LatencyResponse down = all.Results.Single(r => r.ProfileId == closedId);
            Assert.False(down.Reachable);
            Assert.Null(down.Milliseconds);
        }
        finally
        {
            // Stops the open listener even when an assertion fails.
            open.Stop();
        }
    }

    [Fact]
    public void RefusalsCarryTheirOwnCodes()
    {
        using var ipc = new IpcHarness();
        // An empty link fails the whole call as MalformedPayload, while text with no links
        // succeeds and reports a single ProfileNoProxies rejection.
        Assert.Equal(ErrorCode.MalformedPayload, ipc.Fail(IpcMethods.ProfilesAdd, new ProfileLinkRequest { Link = "" }));
        // The preview body here is truncated JSON and is refused as MalformedPayload.
        Assert.Equal(ErrorCode.MalformedPayload, ipc.Fail(IpcMethods.ProfilesPreview, "{\"Link\":"));
        Assert.Equal(ErrorCode.ProfileNoProxies.ToString(),
            ipc.Ok<ProfileImportResponse>(IpcMethods.ProfilesAdd, new ProfileLinkRequest { Link = "no links here" }).Rejections.Single().CodeName);

        var unknown = new ProfileIdRequest { ProfileId = "nope" };
        foreach (string method in new[] { IpcMethods.ProfilesDescribe, IpcMethods.ProfilesDuplicate, IpcMethods.ProfilesRemove, IpcMethods.ProfilesProbe })
            Assert.Equal(ErrorCode.ProfileNotFound, ipc.Fail(method, unknown));
        // A 300-character id is refused as IpcRequestTooLarge rather than ProfileNotFound, so the
        // size check comes before the lookup.
        Assert.Equal(ErrorCode.IpcRequestTooLarge, ipc.Fail(IpcMethods.ProfilesDescribe, new ProfileIdRequest { ProfileId = new string('a', 300) }));
    }

    [Fact]
    public void UpdateRefusesABadEditAndLeavesTheRecord()
    {
        using var ipc = new IpcHarness();
        ipc.Ok<ProfileImportResponse>(IpcMethods.ProfilesAdd, new ProfileLinkRequest { Link = ProfileLinks.Shadowsocks });
        Profile before = ipc.Host.Profiles.All().Single();
        // The request starts as a valid edit of the imported server, and each step below changes
        // one field so that each refusal has a single cause.
        var request = new ProfileUpdateRequest { ProfileId = before.Id, Host = "ss.example.com", Port = 8388 };

        // Port 0 is refused as InvalidArgument.
        request.Port = 0;
        Assert.Equal(ErrorCode.InvalidArgument, ipc.Fail(IpcMethods.ProfilesUpdate, request));
        request.Port = 8388;
        request.EncryptionMethod = "none";
        Assert.Equal(ErrorCode.InsecureShadowsocksMethod, ipc.Fail(IpcMethods.ProfilesUpdate, request));
        // A method keyed another way needs a fresh credential.
        request.EncryptionMethod = "2022-blake3-aes-256-gcm";
        Assert.Equal(ErrorCode.ProfileCredentialMismatch, ipc.Fail(IpcMethods.ProfilesUpdate, request));
        // Assert.Same checks that the store still holds the very same Profile instance, so none of
        // the three refused updates replaced the record.
        Assert.Same(before, ipc.Host.Profiles.All().Single());
    }
}
