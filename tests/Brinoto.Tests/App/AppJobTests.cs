using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brinoto.App.Localization;
using Brinoto.App.Services;
using Brinoto.App.ViewModels;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Xunit;

namespace Brinoto.Tests.App;

/// <summary>The window's jobs, through its view models and a channel that stands in for the service.</summary>
public class AppJobTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "brinoto-app-" + Guid.NewGuid().ToString("N"));
    private readonly Loc _loc = Loc.Current;

    public AppJobTests()
    {
        _loc.Use(Loc.English);
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder)) { Directory.Delete(_folder, true); }
    }

    private static ProfileSummary Summary(string id, string name)
    {
        return new ProfileSummary { Id = id, DisplayName = name, Protocol = "vless", ServerLabel = "example.org:443", Compatibility = ProfileCompatibility.Supported };
    }

    [Fact]
    public async Task AddsAServerFromALink()
    {
        var channel = new FakeServiceChannel()
            .On("profiles.preview", _ => new ProfilePreview { Accepted = true, Protocol = "trojan", Server = "example.org", Port = 443, SuggestedDisplayName = "Home\u202E server", Compatibility = ProfileCompatibility.Supported })
            .On("profiles.add", _ => { var r = new ProfileImportResponse { Imported = 1 }; return r; });
        var model = new AddProfileViewModel(channel, _loc);
        bool completed = false;
        model.Completed += delegate { completed = true; };

        model.Link = "trojan://secret@example.org:443#Home";
        await model.Validate.ExecuteAsync(null);
        Assert.True(model.HasPreview);
        Assert.Equal("Home server", model.PreviewName);
        Assert.Equal("The link was recognised.", model.Message);

        await model.Save.ExecuteAsync(null);
        Assert.True(completed);
        Assert.False(model.IsDirty);
        Assert.Equal("trojan://secret@example.org:443#Home", ((ProfileLinkRequest)channel.Sent("profiles.add")).Link);
        Assert.Equal("Added 1 server(s).", model.Message);
    }

    [Fact]
    public async Task ImportsAPasteOfServersAndSubscriptions()
    {
        var scan = new ProfileScanResponse { Configurations = 2 };
        scan.SubscriptionAddresses.Add("https://sub.example/list");
        var channel = new FakeServiceChannel()
            .On("profiles.scan", _ => scan)
            .On("profiles.add", _ => new ProfileImportResponse { Imported = 2 })
            .On("subscriptions.add", _ => new SubscriptionRefreshResponse { Imported = 5 });
        var model = new ImportPasteViewModel(channel, _loc, "vless://a\nvless://b\nhttps://sub.example/list");
        bool completed = false;
        model.Completed += delegate { completed = true; };

        await model.ScanAsync();
        Assert.Equal("2 server(s) found  ·  1 subscription(s) found", model.Summary);
        await model.ImportAll.ExecuteAsync(null);

        Assert.True(completed);
        Assert.True(model.IsFinished);
        Assert.False(model.CanImport);
        Assert.Equal("https://sub.example/list", ((SubscriptionAddRequest)channel.Sent("subscriptions.add")).Url);
        Assert.Equal("7 server(s) added  ·  1 subscription(s) added", model.Message);
    }

    [Fact]
    public async Task EditsAndSavesAServerWithoutEverReadingItsSecret()
    {
        string path = "/" + new string('p', 119);
        var editable = new ProfileEditable { ProfileId = "p1", DisplayName = "Old", Host = "example.org", Port = 443, Path = path, Protocol = "ss", HasPassword = true, CipherApplies = true, EncryptionMethod = "aes-256-gcm" };
        editable.AvailableCiphers.Add("aes-256-gcm");
        editable.AvailableCiphers.Add("2022-blake3-aes-256-gcm");
        var channel = new FakeServiceChannel()
            .On("profiles.describe", _ => editable)
            .On("profiles.update", _ => new ProfileEditable { ProfileId = "p1" });
        var model = new EditProfileViewModel(channel, _loc);
        string saved = null;
        model.Saved += (s, id) => saved = id;

        Assert.True(await model.LoadAsync("p1"));
        model.Port = "8443";
        model.EncryptionMethod = "2022-blake3-aes-256-gcm";
        // A derived-key cipher needs a new password before it can be saved.
        Assert.False(model.CanSave);
        model.ReplacementPassword = "new-key";
        model.HasTypedPassword = true;
        Assert.True(model.CanSave);

        await model.Save.ExecuteAsync(null);
        var sent = (ProfileUpdateRequest)channel.Sent("profiles.update");
        Assert.Equal("p1", saved);
        Assert.Equal(8443, sent.Port);
        Assert.Equal(path, sent.Path);
        Assert.Equal(SecretAction.Replace, sent.PasswordAction);
        Assert.Equal("new-key", sent.Password);
        Assert.Equal(SecretAction.Keep, sent.UserIdAction);
        Assert.Null(model.ReplacementPassword);

        Assert.Equal(SecretAction.Clear, EditProfileViewModel.ActionFor(true, "ignored"));
    }

    [Fact]
    public async Task ConnectsTheSelectedServerAndDisconnects()
    {
        var list = new ProfileListResponse();
        list.Profiles.Add(Summary("p1", "Frankfurt"));
        ConnectionState state = ConnectionState.Disconnected;
        var channel = new FakeServiceChannel()
            .On("subscriptions.list", _ => new SubscriptionListResponse())
            .On("profiles.list", _ => list)
            .On("dns.get", _ => new DnsPreferenceReport())
            .On("update.status", _ => new UpdateStatusPayload { Stage = UpdateStage.UpToDate })
            .On("connection.status", _ => new ConnectionStatusReport { State = state, ProfileId = "p1" })
            .On("connection.connect", _ => { state = ConnectionState.Connected; return new ConnectionStatusReport { State = state }; })
            .On("connection.disconnect", _ => { state = ConnectionState.Disconnected; return new ConnectionStatusReport { State = state }; });
        var settings = new UiSettings { SelectedProfileId = "p1" };
        var shell = new ShellViewModel(channel, new UiSettingsStore(Path.Combine(_folder, "ui.json")), settings, _loc);

        await shell.InitializeAsync();
        Assert.Equal("p1", shell.Profiles.Selected.Id);
        Assert.Equal(PrimaryAction.Connect, shell.Connection.PrimaryAction);
        Assert.True(shell.Connection.CanAct);

        await shell.ConnectSelectedAsync();
        Assert.Equal("p1", ((ConnectRequest)channel.Sent("connection.connect")).ProfileId);
        Assert.True(shell.Connection.IsOnline);
        Assert.Equal(PrimaryAction.Disconnect, shell.Connection.PrimaryAction);
        Assert.Equal(TrayState.Connected, shell.Tray);
        Assert.Equal("Frankfurt", shell.Connection.ProfileName);

        await shell.Connection.Primary.ExecuteAsync(null);
        Assert.Equal(1, channel.Count("connection.disconnect"));
        Assert.Equal(PrimaryAction.Connect, shell.Connection.PrimaryAction);
        Assert.Equal(TrayState.Disconnected, shell.Tray);
    }

    [Fact]
    public async Task ChoosesDnsAndAsksBeforeUsingTheNetworksResolvers()
    {
        var report = new DnsPreferenceReport { ManualEnabled = true, Mode = DnsPreferenceMode.Automatic, ChoosesTransport = true };
        report.Presets.Add(new DnsPresetInfo { Mode = DnsPreferenceMode.Quad9, Primary = "9.9.9.9", Secondary = "149.112.112.112" });
        var channel = new FakeServiceChannel()
            .On("dns.get", _ => report)
            .On("dns.set", sent =>
            {
                var request = (DnsPreferenceRequest)sent;
                var answer = new DnsPreferenceReport { ManualEnabled = request.ManualEnabled, Mode = request.Mode, CustomPrimary = request.CustomPrimary, Transport = request.Transport, ChoosesTransport = true, PermitsNetworkDns = request.Mode == DnsPreferenceMode.NetworkDns };
                answer.Presets.Add(report.Presets[0]);
                return answer;
            });
        var dns = new DnsSettingsViewModel(channel, _loc);
        await dns.ReloadAsync();
        Assert.Equal(new[] { "Automatic", "Quad9", "Custom", "NetworkDns" }, dns.Modes.Select(m => m.Mode.ToString()));
        Assert.Equal("9.9.9.9  ·  149.112.112.112", dns.Modes[1].Addresses);
        Assert.Equal(new[] { "Automatic", "Udp", "Tcp", "UdpThenTcp" }, dns.Transports.Select(t => t.Transport.ToString()));

        await dns.SetModeAsync(dns.Modes.Single(m => m.Mode == DnsPreferenceMode.Custom));
        dns.CustomPrimary = "127.0.0.1";
        await dns.ApplyCustomAsync();
        Assert.Equal("That address cannot be used as a resolver.", dns.ValidationText);
        Assert.Equal(0, channel.Count("dns.set"));
        dns.CustomPrimary = "192.0.2.53";
        await dns.ApplyCustomAsync();
        Assert.Equal("192.0.2.53", ((DnsPreferenceRequest)channel.Sent("dns.set")).CustomPrimary);
        Assert.Equal("Saved.", dns.NoticeText);

        await dns.SetModeAsync(dns.Modes.Single(m => m.Mode == DnsPreferenceMode.NetworkDns));
        Assert.True(dns.AwaitingLeakConfirmation);
        Assert.Equal(1, channel.Count("dns.set"));
        await dns.ConfirmNetworkDns.ExecuteAsync(null);
        Assert.Equal(DnsPreferenceMode.NetworkDns, ((DnsPreferenceRequest)channel.Sent("dns.set")).Mode);
        Assert.True(dns.NetworkDnsInForce);

        await dns.SetTransportAsync(dns.Transports.Single(t => t.Transport == DnsTransportPreference.Tcp));
        Assert.Equal(DnsTransportPreference.Tcp, ((DnsPreferenceRequest)channel.Sent("dns.set")).Transport);
    }

    [Fact]
    public async Task AddsRefreshesAndRemovesASubscription()
    {
        var listed = new SubscriptionListResponse();
        var channel = new FakeServiceChannel()
            .On("subscriptions.list", _ => listed)
            .On("subscriptions.add", _ =>
            {
                listed.Subscriptions.Add(new SubscriptionSummary { Id = "s1", DisplayName = "Work", ProfileCount = 3 });
                return new SubscriptionRefreshResponse { Imported = 3 };
            })
            .On("subscriptions.refresh", _ => new SubscriptionRefreshResponse { Imported = 2, Rejected = 1 })
            .On("subscriptions.remove", _ => { listed.Subscriptions.Clear(); return new SubscriptionIdRequest { SubscriptionId = "s1" }; });
        var model = new SubscriptionsViewModel(channel, _loc);
        int changes = 0;
        model.ProfilesChanged += delegate { changes++; };

        Assert.False(model.Add.CanExecute(null));
        model.Url = "https://sub.example/list";
        model.Name = "Work";
        await model.Add.ExecuteAsync(null);
        Assert.Equal("Work", ((SubscriptionAddRequest)channel.Sent("subscriptions.add")).DisplayName);
        Assert.Equal("Work", model.Items.Single().Name);
        Assert.Equal("Subscription updated: 3 server(s).", model.Message);
        Assert.Null(model.Url);

        // The heading's spinner follows the refresh while it runs.
        var group = new ProfileGroupViewModel(model.Items.Single(), _loc);
        bool spinning = false;
        group.PropertyChanged += (s, e) => spinning |= e.PropertyName == "IsRefreshing" && group.IsRefreshing;
        await model.RefreshAsync("s1");
        Assert.True(spinning);
        Assert.Equal("s1", ((SubscriptionIdRequest)channel.Sent("subscriptions.refresh")).SubscriptionId);
        Assert.Equal("Subscription updated: 2 server(s); 1 could not be read.", model.Message);

        channel.On("subscriptions.refresh", _ => new ErrorInfo(405, "SubscriptionHttpStatus"));
        await model.RefreshAsync("s1");
        Assert.True(model.HasMessage);
        Assert.Equal("The subscription site returned an error.", model.Message);
        Assert.Equal(NoticeSeverity.Error, model.Severity);

        await model.RemoveAsync("s1");
        Assert.True(model.IsEmpty);
        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task RepairsAfterConfirmationAndSaysWhatWasLeftAlone()
    {
        var channel = new FakeServiceChannel()
            .On("netstate.repair", _ => new NetworkRepairResponse { Outcome = NetworkRepairOutcome.Conflict, Restored = 3, Conflicts = 1 });
        var model = new DiagnosticsViewModel(channel, _loc);
        model.ConfirmAsync = (title, body) => Task.FromResult(false);
        await model.Repair.ExecuteAsync(null);
        Assert.Equal(0, channel.Count("netstate.repair"));

        model.ConfirmAsync = (title, body) => Task.FromResult(title == "Put network settings back?");
        await model.Repair.ExecuteAsync(null);
        Assert.Equal(1, channel.Count("netstate.repair"));
        Assert.Equal("3 setting(s) put back; 1 could not be because they changed since.", model.RepairText);
        Assert.Equal(NoticeSeverity.Warning, model.RepairSeverity);

        model.Apply(new ConnectionStatusReport { State = ConnectionState.Connected });
        Assert.True(model.ConnectionIsRunning);
        Assert.False(model.Repair.CanExecute(null));
    }

    [Fact]
    public async Task ChecksForAnUpdateAndOffersTheDownload()
    {
        var channel = new FakeServiceChannel()
            .On("update.check", _ => new UpdateAcceptedPayload { Accepted = true, Stage = UpdateStage.Checking })
            .On("update.status", _ => new UpdateStatusPayload { Stage = UpdateStage.UpdateAvailable, InstalledVersion = "1.0.0", AvailableVersion = "1.1.0" })
            .On("update.download", _ => new ErrorInfo(700, "UpdateOriginUnreachableWhileConnected"));
        var model = new UpdateViewModel(channel, _loc);

        await model.Check.ExecuteAsync(null);
        Assert.True(((UpdateCheckRequest)channel.Sent("update.check")).Force);
        Assert.Equal("Version 1.1.0 is available.", model.Headline);
        Assert.True(model.CanDownload);
        Assert.True(model.ShowBadge);

        await model.Download.ExecuteAsync(null);
        Assert.True(model.HasProblem);
        Assert.Equal("The update server cannot be reached through the current connection.", model.Headline);
    }
}
