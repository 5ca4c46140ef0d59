/*
 * Drives each page model of the window from start to finish against a scripted channel. Each test
 * registers canned replies per method name with On, runs commands or async calls on a view model,
 * then checks two things: the text the user sees, and the requests the model sent, read back
 * through Sent and Count. Most tests build the shell the way the app does, so page models share
 * its settings, its ConfirmAsync hook and the pushed events that tests fire with Raise. Every test
 * shares the process-wide Loc.Current and a per-instance temp folder for the settings file, reset
 * and deleted in Dispose. The last test swaps in the real ServiceChannel and serves it over a
 * named pipe speaking the framed IPC protocol.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Brinoto.App.Localization;
using Brinoto.App.Services;
using Brinoto.App.ViewModels;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Xunit;

namespace Brinoto.Tests.App;

/// <summary>The window's jobs, through the shell as the App builds it and a channel that stands in for the service.</summary>
[Collection("App")]
public class AppJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and no settings
    /// file carries over from one test to another.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "brinoto-app-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Loc.Current is process-wide. That is why the class joins the App collection: xUnit does not
    /// run tests of one collection in parallel, so a language switch here cannot reach another test
    /// while it runs.
    /// </summary>
    private readonly Loc _loc = Loc.Current;

    public AppJobTests()
    {
        // Every asserted text below is an English string, so each test starts in English.
        _loc.Use(Loc.English);
    }

    public void Dispose()
    {
        // Tests such as KeepsTheSettingsForTheNextStart switch to fa-IR; restoring English here
        // keeps later tests in the collection reading English text.
        _loc.Use(Loc.English);
        // The check covers tests that never wrote a settings file.
        if (Directory.Exists(_folder)) { Directory.Delete(_folder, true); }
    }

    /// <summary>The shell as App.xaml.cs builds it, over the channel double and a settings file in a temp folder.</summary>
    private ShellViewModel Shell(FakeServiceChannel channel, UiSettings settings = null)
    {
        // A null settings argument means a default UiSettings. The store path sits under the
        // per-test folder, so anything the shell saves lands there.
        return new ShellViewModel(channel, new UiSettingsStore(Path.Combine(_folder, "ui.json")), settings ?? new UiSettings(), _loc);
    }

    private static ProfileSummary Summary(string id, string name)
    {
        // A supported vless summary; in these tests only Id and DisplayName vary.
        return new ProfileSummary { Id = id, DisplayName = name, Protocol = "vless", ServerLabel = "example.org:443", Compatibility = ProfileCompatibility.Supported };
    }

    [Fact]
    public async Task AddsAServerFromALink()
    {
        var channel = new FakeServiceChannel()
            .On("profiles.preview", _ => new ProfilePreview { Accepted = true, Protocol = "trojan", Server = "example.org", Port = 443, SuggestedDisplayName = "Home\u202E server", Compatibility = ProfileCompatibility.Supported })
            .On("profiles.add", _ => { var r = new ProfileImportResponse { Imported = 1 }; return r; });
        // Validate asks profiles.preview and Save sends profiles.add. Completed is caught through
        // the flag below.
        var model = new AddProfileViewModel(channel, _loc);
        bool completed = false;
        model.Completed += delegate { completed = true; };

        model.Link = "trojan://secret@example.org:443#Home";
        await model.Validate.ExecuteAsync(null);
        Assert.True(model.HasPreview);
        // The suggested name holds a control character between its words; the preview name is
        // expected without it.
        Assert.Equal("Home server", model.PreviewName);
        Assert.Equal("The link was recognised.", model.Message);

        // Save clears IsDirty, and the link goes out exactly as typed, not rebuilt from the
        // preview's fields.
        await model.Save.ExecuteAsync(null);
        Assert.True(completed);
        Assert.False(model.IsDirty);
        Assert.Equal("trojan://secret@example.org:443#Home", ((ProfileLinkRequest)channel.Sent("profiles.add")).Link);
        // Imported = 1 from the profiles.add reply fills the count in the message.
        Assert.Equal("Added 1 server(s).", model.Message);
    }

    [Fact]
    public async Task ImportsAPasteOfServersAndSubscriptions()
    {
        // Two configurations plus one subscription address, matching the three pasted lines.
        var scan = new ProfileScanResponse { Configurations = 2 };
        scan.SubscriptionAddresses.Add("https://sub.example/list");
        var channel = new FakeServiceChannel()
            .On("profiles.scan", _ => scan)
            .On("profiles.add", _ => new ProfileImportResponse { Imported = 2 })
            .On("subscriptions.add", _ => new SubscriptionRefreshResponse { Imported = 5 });
        var model = new ImportPasteViewModel(channel, _loc, "vless://a\nvless://b\nhttps://sub.example/list");
        bool completed = false;
        model.Completed += delegate { completed = true; };

        // ScanAsync fills Summary from the profiles.scan reply, joining the 2 servers and 1
        // subscription with a dot.
        await model.ScanAsync();
        Assert.Equal("2 server(s) found  ·  1 subscription(s) found", model.Summary);
        // ImportAll sends both profiles.add and subscriptions.add. Their Imported counts add up in
        // the message: 2 + 5 = 7 servers.
        await model.ImportAll.ExecuteAsync(null);

        Assert.True(completed);
        Assert.True(model.IsFinished);
        // A finished import cannot be started again.
        Assert.False(model.CanImport);
        Assert.Equal("https://sub.example/list", ((SubscriptionAddRequest)channel.Sent("subscriptions.add")).Url);
        Assert.Equal("7 server(s) added  ·  1 subscription(s) added", model.Message);
    }

    [Fact]
    public async Task EditsAndSavesAServerWithoutEverReadingItsSecret()
    {
        // A 120-character path: one slash then 119 letters. The update request must carry it
        // unchanged.
        string path = "/" + new string('p', 119);
        // HasPassword tells the editor that a password is stored without sending its value; the
        // editor works only with that flag.
        var editable = new ProfileEditable { ProfileId = "p1", DisplayName = "Old", Host = "example.org", Port = 443, Path = path, Protocol = "ss", HasPassword = true, CipherApplies = true, EncryptionMethod = "aes-256-gcm" };
        editable.AvailableCiphers.Add("aes-256-gcm");
        editable.AvailableCiphers.Add("2022-blake3-aes-256-gcm");
        var channel = new FakeServiceChannel()
            .On("profiles.describe", _ => editable)
            .On("profiles.update", _ => new ProfileEditable { ProfileId = "p1" });
        // Saved carries the profile id once profiles.update has answered.
        var model = new EditProfileViewModel(channel, _loc);
        string saved = null;
        model.Saved += (s, id) => saved = id;

        // LoadAsync returns true when profiles.describe answers. The fields are then edited as
        // text, the way the form would edit them.
        Assert.True(await model.LoadAsync("p1"));
        // Port is held as a string on the model and parsed into the request's integer, here 8443.
        model.Port = "8443";
        model.EncryptionMethod = "2022-blake3-aes-256-gcm";
        // A derived-key cipher needs a new password before it can be saved.
        Assert.False(model.CanSave);
        // With the replacement typed and HasTypedPassword set, CanSave turns true.
        model.ReplacementPassword = "new-key";
        model.HasTypedPassword = true;
        Assert.True(model.CanSave);
        // A ticked clear box wins over typed text.
        model.ReplacementUserId = "typed";
        model.ClearUserId = true;

        // Save builds the update from the edited fields plus one action per secret: Replace with
        // the typed text, Clear with no value, Keep when untouched.
        await model.Save.ExecuteAsync(null);
        var sent = (ProfileUpdateRequest)channel.Sent("profiles.update");
        Assert.Equal("p1", saved);
        Assert.Equal(8443, sent.Port);
        Assert.Equal(path, sent.Path);
        Assert.Equal(SecretAction.Replace, sent.PasswordAction);
        Assert.Equal("new-key", sent.Password);
        Assert.Equal(SecretAction.Clear, sent.UserIdAction);
        // Clearing sends no user id at all, even though text was typed.
        Assert.Null(sent.UserId);
        // The typed password does not stay on the model once it has been saved.
        Assert.Null(model.ReplacementPassword);
        // The next save keeps the stored password rather than sending it again.
        Assert.Equal(SecretAction.Keep, model.BuildRequest().PasswordAction);
    }

    [Fact]
    public async Task ConnectsTheSelectedServerAndDisconnects()
    {
        // The status handlers read and write the captured state, so connect and disconnect change
        // what the next connection.status returns.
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
        // The saved selection p1 restores the selected server on start.
        var shell = Shell(channel, new UiSettings { SelectedProfileId = "p1" });

        // InitializeAsync reads its start-up state through the handlers above. With the service
        // disconnected, the primary button offers Connect.
        await shell.InitializeAsync();
        Assert.Equal("p1", shell.Profiles.Selected.Id);
        Assert.Equal(PrimaryAction.Connect, shell.Connection.PrimaryAction);
        Assert.True(shell.Connection.CanAct);

        // Connects the selected server by its id. The Connected reply turns the button into
        // Disconnect and the tray state into Connected.
        await shell.ConnectSelectedAsync();
        Assert.Equal("p1", ((ConnectRequest)channel.Sent("connection.connect")).ProfileId);
        Assert.True(shell.Connection.IsOnline);
        Assert.Equal(PrimaryAction.Disconnect, shell.Connection.PrimaryAction);
        Assert.Equal(TrayState.Connected, shell.Tray);
        // No reply carries a name, so Frankfurt comes from the loaded list.
        Assert.Equal("Frankfurt", shell.Connection.ProfileName);

        // The primary button now runs disconnect, which is sent exactly once.
        await shell.Connection.Primary.ExecuteAsync(null);
        Assert.Equal(1, channel.Count("connection.disconnect"));
        Assert.Equal(PrimaryAction.Connect, shell.Connection.PrimaryAction);
        Assert.Equal(TrayState.Disconnected, shell.Tray);
    }

    [Fact]
    public async Task ChoosesDnsAndAsksBeforeUsingTheNetworksResolvers()
    {
        // Manual DNS is enabled and ChoosesTransport is set, so the page offers the transport list
        // checked below.
        var report = new DnsPreferenceReport { ManualEnabled = true, Mode = DnsPreferenceMode.Automatic, ChoosesTransport = true };
        report.Presets.Add(new DnsPresetInfo { Mode = DnsPreferenceMode.Quad9, Primary = "9.9.9.9", Secondary = "149.112.112.112" });
        var channel = new FakeServiceChannel()
            .On("dns.get", _ => report)
            .On("dns.set", sent =>
            {
                // The handler echoes the request back as the new report, so each dns.set leaves
                // the page in the state it asked for. PermitsNetworkDns is set for a NetworkDns
                // request alone.
                var request = (DnsPreferenceRequest)sent;
                var answer = new DnsPreferenceReport { ManualEnabled = request.ManualEnabled, Mode = request.Mode, CustomPrimary = request.CustomPrimary, Transport = request.Transport, ChoosesTransport = true, PermitsNetworkDns = request.Mode == DnsPreferenceMode.NetworkDns };
                answer.Presets.Add(report.Presets[0]);
                return answer;
            });
        var dns = Shell(channel).Settings.Dns;
        await dns.ReloadAsync();
        Assert.Equal(new[] { "Automatic", "Quad9", "Custom", "NetworkDns" }, dns.Modes.Select(m => m.Mode.ToString()));
        // The Quad9 preset comes from the report, and its two addresses are joined with a dot.
        Assert.Equal("9.9.9.9  ·  149.112.112.112", dns.Modes[1].Addresses);
        Assert.Equal(new[] { "Automatic", "Udp", "Tcp", "UdpThenTcp" }, dns.Transports.Select(t => t.Transport.ToString()));

        // Picking Custom sends nothing by itself; ApplyCustomAsync validates the typed address
        // before any request.
        await dns.SetModeAsync(dns.Modes.Single(m => m.Mode == DnsPreferenceMode.Custom));
        // A loopback address is refused locally: the validation text is set and dns.set is never
        // called.
        dns.CustomPrimary = "127.0.0.1";
        await dns.ApplyCustomAsync();
        Assert.Equal("That address cannot be used as a resolver.", dns.ValidationText);
        Assert.Equal(0, channel.Count("dns.set"));
        dns.CustomPrimary = "192.0.2.53";
        await dns.ApplyCustomAsync();
        Assert.Equal("192.0.2.53", ((DnsPreferenceRequest)channel.Sent("dns.set")).CustomPrimary);
        Assert.Equal("Saved.", dns.NoticeText);

        // Choosing NetworkDns only raises a confirmation; dns.set stays at one call until
        // ConfirmNetworkDns runs.
        await dns.SetModeAsync(dns.Modes.Single(m => m.Mode == DnsPreferenceMode.NetworkDns));
        Assert.True(dns.AwaitingLeakConfirmation);
        Assert.Equal(1, channel.Count("dns.set"));
        await dns.ConfirmNetworkDns.ExecuteAsync(null);
        Assert.Equal(DnsPreferenceMode.NetworkDns, ((DnsPreferenceRequest)channel.Sent("dns.set")).Mode);
        // NetworkDnsInForce follows the reply's PermitsNetworkDns, which the handler set for this
        // mode.
        Assert.True(dns.NetworkDnsInForce);

        // The transport goes out on its own dns.set, here Tcp.
        await dns.SetTransportAsync(dns.Transports.Single(t => t.Transport == DnsTransportPreference.Tcp));
        Assert.Equal(DnsTransportPreference.Tcp, ((DnsPreferenceRequest)channel.Sent("dns.set")).Transport);
    }

    [Fact]
    public async Task AddsRefreshesAndRemovesASubscription()
    {
        // The add and remove handlers change this shared reply, so later subscriptions.list calls
        // see the added or cleared subscription.
        var listed = new SubscriptionListResponse();
        var channel = new FakeServiceChannel()
            .On("subscriptions.list", _ => listed)
            .On("subscriptions.add", _ =>
            {
                listed.Subscriptions.Add(new SubscriptionSummary { Id = "s1", DisplayName = "Work", ProfileCount = 3 });
                return new SubscriptionRefreshResponse { Imported = 3 };
            })
            .On("subscriptions.refresh", _ => new SubscriptionRefreshResponse { Imported = 2, Rejected = 1 })
            .On("subscriptions.remove", _ => { listed.Subscriptions.Clear(); return new SubscriptionIdRequest { SubscriptionId = "s1" }; })
            .On("profiles.list", _ => new ProfileListResponse());
        var shell = Shell(channel);
        var model = shell.Subscriptions;
        int changes = 0;
        // Counts ProfilesChanged events; the final assertion expects three across the four
        // operations below.
        model.ProfilesChanged += delegate { changes++; };

        // Add stays disabled until a URL is typed.
        Assert.False(model.Add.CanExecute(null));
        model.Url = "https://sub.example/list";
        model.Name = "Work";
        await model.Add.ExecuteAsync(null);
        Assert.Equal("Work", ((SubscriptionAddRequest)channel.Sent("subscriptions.add")).DisplayName);
        Assert.Equal("Work", model.Items.Single().Name);
        Assert.Equal("Subscription updated: 3 server(s).", model.Message);
        // A successful add empties the URL field.
        Assert.Null(model.Url);

        // The Servers page's heading refreshes it, its spinner following the refresh while it runs.
        var group = shell.Profiles.Rows.OfType<ProfileGroupViewModel>().Single();
        bool spinning = false;
        // The flag is set only if a change notification shows IsRefreshing as true, which proves
        // the spinner turned on during the refresh.
        group.PropertyChanged += (s, e) => spinning |= e.PropertyName == "IsRefreshing" && group.IsRefreshing;
        await shell.Profiles.RefreshGroup.ExecuteAsync(group);
        Assert.True(spinning);
        // The group's refresh goes out by subscription id. The subscription model's Message then
        // reflects the reply: 2 imported, 1 rejected.
        Assert.Equal("s1", ((SubscriptionIdRequest)channel.Sent("subscriptions.refresh")).SubscriptionId);
        Assert.Equal("Subscription updated: 2 server(s); 1 could not be read.", model.Message);

        // Registering the method again makes the next refresh reply with an error. Its code name
        // picks the message, and the severity becomes Error.
        channel.On("subscriptions.refresh", _ => new ErrorInfo(405, "SubscriptionHttpStatus"));
        await model.RefreshAsync("s1");
        Assert.True(model.HasMessage);
        Assert.Equal("The subscription site returned an error.", model.Message);
        Assert.Equal(NoticeSeverity.Error, model.Severity);

        // The remove handler clears the shared list, so the page ends up empty.
        await model.RemoveAsync("s1");
        Assert.True(model.IsEmpty);
        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task RepairsAfterConfirmationAndSaysWhatWasLeftAlone()
    {
        // The status handler reads this variable, so changing it later changes what
        // RefreshStatusAsync sees.
        ConnectionState state = ConnectionState.Disconnected;
        var channel = new FakeServiceChannel()
            .On("connection.status", _ => new ConnectionStatusReport { State = state })
            .On("netstate.repair", _ => new NetworkRepairResponse { Outcome = NetworkRepairOutcome.Conflict, Restored = 3, Conflicts = 1 });
        var shell = Shell(channel);
        var model = shell.Diagnostics;
        // Answering no through the shell's confirmation hook must stop the repair before any
        // request goes out.
        shell.ConfirmAsync = (title, body) => Task.FromResult(false);
        await model.Repair.ExecuteAsync(null);
        Assert.Equal(0, channel.Count("netstate.repair"));

        // Answers yes only to the expected title, so the test also checks which question is asked.
        shell.ConfirmAsync = (title, body) => Task.FromResult(title == "Put network settings back?");
        await model.Repair.ExecuteAsync(null);
        Assert.Equal(1, channel.Count("netstate.repair"));
        // Outcome Conflict with Restored 3 and Conflicts 1 fills both counts and gives Warning
        // severity.
        Assert.Equal("3 setting(s) put back; 1 could not be because they changed since.", model.RepairText);
        Assert.Equal(NoticeSeverity.Warning, model.RepairSeverity);

        state = ConnectionState.Connected;
        await shell.RefreshStatusAsync();
        // Once the refreshed status reports a running connection, Repair can no longer execute.
        Assert.True(model.ConnectionIsRunning);
        Assert.False(model.Repair.CanExecute(null));
    }

    [Fact]
    public async Task ChecksForAnUpdateAndOffersTheDownload()
    {
        // Reassigned by the download handler, so the status read after a download differs from the
        // one read after the check.
        var status = new UpdateStatusPayload { Stage = UpdateStage.UpdateAvailable, InstalledVersion = "1.0.0", AvailableVersion = "1.1.0" };
        var channel = new FakeServiceChannel()
            .On("update.check", _ => new UpdateAcceptedPayload { Accepted = true, Stage = UpdateStage.Checking })
            .On("update.status", _ => status)
            .On("update.download", _ =>
            {
                // The service accepts the download and reports its failure in the status that follows.
                status = new UpdateStatusPayload { Stage = UpdateStage.Failed, InstalledVersion = "1.0.0", ErrorCode = 1010, ErrorCodeName = "UpdateOriginUnavailable" };
                return new UpdateAcceptedPayload { Accepted = true, Stage = UpdateStage.Downloading };
            });
        var shell = Shell(channel);

        await shell.Update.Check.ExecuteAsync(null);
        // A check started from the page sets Force on the request.
        Assert.True(((UpdateCheckRequest)channel.Sent("update.check")).Force);
        // The headline's 1.1.0 comes from the update.status reply, not from the check's accepted
        // reply.
        Assert.Equal("Version 1.1.0 is available.", shell.Update.Headline);
        Assert.True(shell.Update.CanDownload);
        Assert.True(shell.ShowUpdateBadge);

        // The download is accepted, but the headline follows the Failed status read afterwards,
        // worded from its error code name.
        await shell.Update.Download.ExecuteAsync(null);
        Assert.True(shell.Update.HasProblem);
        Assert.Equal("The update server is not available.", shell.Update.Headline);
    }

    [Fact]
    public async Task CancelsADownloadAndInstallsTheReadyUpdate()
    {
        // 5 of 20 bytes received gives Progress 0.25.
        var status = new UpdateStatusPayload { Stage = UpdateStage.Downloading, AvailableVersion = "1.1.0", BytesReceived = 5, BytesTotal = 20 };
        var channel = new FakeServiceChannel()
            .On("update.status", _ => status)
            .On("update.cancel", _ =>
            {
                status = new UpdateStatusPayload { Stage = UpdateStage.UpdateAvailable, AvailableVersion = "1.1.0" };
                return new UpdateAcceptedPayload { Accepted = true, Stage = status.Stage };
            })
            .On("update.install", _ =>
            {
                status = new UpdateStatusPayload { Stage = UpdateStage.Installing };
                return new UpdateAcceptedPayload { Accepted = true, Stage = status.Stage };
            });
        var shell = Shell(channel);
        bool closing = false;
        // Installing is expected to raise CloseRequested on the shell.
        shell.CloseRequested += delegate { closing = true; };

        await shell.Update.RefreshAsync();
        Assert.Equal(0.25, shell.Update.Progress);
        await shell.Update.Cancel.ExecuteAsync(null);
        // After the cancel, the status reads UpdateAvailable again, so Cancel is disabled.
        Assert.Equal(1, channel.Count("update.cancel"));
        Assert.Equal("Version 1.1.0 is available.", shell.Update.Headline);
        Assert.False(shell.Update.CanCancel);

        // The service pushes each stage on the update topic.
        channel.Raise("update", new UpdateStatusPayload { Stage = UpdateStage.ReadyToInstall, AvailableVersion = "1.1.0" });
        Assert.Equal("Version 1.1.0 is ready to install.", shell.Update.Headline);
        await shell.Update.Install.ExecuteAsync(null);
        Assert.Equal(1, channel.Count("update.install"));
        Assert.Equal("Installing the update…", shell.Update.Headline);
        // Installing asked the shell to close.
        Assert.True(closing);
    }

    [Fact]
    public void KeepsTheSettingsForTheNextStart()
    {
        var channel = new FakeServiceChannel();
        var store = new UiSettingsStore(Path.Combine(_folder, "ui.json"));
        // Built by hand with its own store, so the same file can be reloaded further down.
        var shell = new ShellViewModel(channel, store, new UiSettings(), _loc);
        bool themed = false;
        shell.Settings.ThemeChanged += delegate { themed = true; };

        shell.Settings.Theme = shell.Settings.Themes.Single(t => Equals(t.Value, ThemePreference.Dark));
        shell.Settings.Language = shell.Settings.Languages.Single(l => Equals(l.Value, "fa-IR"));
        shell.Settings.OnClose = shell.Settings.CloseActions.Single(c => Equals(c.Value, CloseAction.ExitInterface));
        shell.Settings.Notifications = false;
        Assert.True(themed);
        // Choosing fa-IR switches the shared Loc to right-to-left at once.
        Assert.True(_loc.IsRightToLeft);

        // The shell's settings page writes these two to HKCU; its own seams keep them off the machine.
        var startup = new UserSwitch { Accepts = false };
        // The startup switch refuses every change while Accepts is false; the data switch accepts
        // from the start.
        var removeData = new UserSwitch();
        var page = new SettingsViewModel(store.Load(), store, _loc, channel, startup, removeData);
        page.LaunchAtStartup = true;
        // A refused write leaves the option off rather than showing a value that was not stored.
        Assert.False(page.LaunchAtStartup);
        startup.Accepts = true;
        page.LaunchAtStartup = true;
        page.DeleteDataOnUninstall = true;

        // A second page over a fresh load shows what was kept. Theme, language, close action and
        // notifications come from the file; the last two come from the switches.
        var again = new SettingsViewModel(store.Load(), store, _loc, channel, startup, removeData);
        Assert.Equal(ThemePreference.Dark, again.Theme.Value);
        Assert.Equal("fa-IR", again.Language.Value);
        Assert.Equal(CloseAction.ExitInterface, again.OnClose.Value);
        Assert.False(again.Notifications);
        Assert.True(again.LaunchAtStartup);
        Assert.True(again.DeleteDataOnUninstall);
    }

    /// <summary>Stands in for a per-user registry value.</summary>
    private sealed class UserSwitch : IStartupRegistration, IUninstallDataPreference
    {
        /// <summary>
        /// The value IsEnabled reports; it changes only when Accepts is true.
        /// </summary>
        private bool _enabled;

        public bool Accepts { get; set; } = true;

        public bool IsEnabled() { return _enabled; }

        /// <summary>
        /// Returns whether the write took effect. A refused write keeps the old value.
        /// </summary>
        public bool Set(bool enabled)
        {
            if (Accepts) { _enabled = enabled; }
            return Accepts;
        }
    }

    [Fact]
    public async Task TheAboutPageShowsTheVersionsAndTheUpdateStanding()
    {
        // UpToDate with JustUpdated gives the after-update headline built from InstalledVersion.
        var channel = new FakeServiceChannel()
            .On("update.status", _ => new UpdateStatusPayload { Stage = UpdateStage.UpToDate, InstalledVersion = "1.2.0", JustUpdated = true });
        var shell = Shell(channel);

        await shell.InitializeAsync();
        shell.Navigate.Execute(ShellPage.About);
        Assert.True(shell.IsAbout);
        // The About page's version is the app assembly's own version.
        Assert.Equal(typeof(ShellViewModel).Assembly.GetName().Version.ToString(), AboutViewModel.Version);
        Assert.Equal("1.2.0", shell.Update.InstalledVersion);
        Assert.Equal("Brinoto was updated to version 1.2.0.", shell.Update.Headline);
        Assert.Equal("Brinoto is built on these open-source projects, with thanks to their authors.", shell.About.Acknowledgement);
    }

    [Fact]
    public async Task ChecksTheServiceAndFollowsTheConnectionOnTheDiagnosticsPage()
    {
        var channel = new FakeServiceChannel()
            .On("service.info", _ => new ServiceInfoResponse { ServiceVersion = "2.1.0", ContractVersion = "2.0", RunningAs = "LocalSystem" })
            .On("connection.status", _ => new ConnectionStatusReport { State = ConnectionState.Failed, Engine = SubsystemReport.Failed, LastFailure = new ConnectionFailure { Code = 1204, CodeName = "ServerUnreachable" } })
            .On("engine.status", _ => new EngineStatusResponse { EngineName = "xray" })
            .On("netstate.status", _ => new NetworkStateStatusResponse { ChangesAllowed = true, Unresolved = 2 });
        var shell = Shell(channel);
        // Reads one diagnostics row by its label; Single fails the test if the row is missing or
        // repeated.
        string Line(string label) => shell.Diagnostics.Lines.Single(l => l.Label == label).Value;

        // Check asks service.info, connection.status, engine.status and netstate.status, and
        // builds the rows from their replies.
        await shell.Diagnostics.Check.ExecuteAsync(null);
        Assert.Equal("Connected to the Brinoto service.", Line("Service link"));
        Assert.Equal("2.1.0", Line("Service version"));
        Assert.Equal("Connection failed", Line("Connection"));
        Assert.Equal("Failed", Line("Proxy engine"));
        // The last failure's code name picks this text.
        Assert.Equal("The server cannot be reached.", Line("Last error"));
        Assert.Equal("xray", Line("Engine"));
        // Unresolved 2 becomes the count of changes not yet put back. With ChangesAllowed, repair
        // is offered.
        Assert.Equal("2", Line("Changes not yet put back"));
        Assert.True(shell.Diagnostics.CanRepair);

        // A pushed status refreshes the page without asking again.
        channel.Raise("connection", new ConnectionStatusReport { State = ConnectionState.Connected, Engine = SubsystemReport.Healthy });
        Assert.Equal("Connected", Line("Connection"));
        Assert.Equal("Healthy", Line("Proxy engine"));
        // Still one status request: the pushed report alone updated the rows.
        Assert.Equal(1, channel.Count("connection.status"));
    }

    [Fact]
    public async Task TestsTheConnectionAndCopiesTheProblemDetails()
    {
        var channel = new FakeServiceChannel()
            .On("connection.status", _ => new ConnectionStatusReport { State = ConnectionState.Connected, AttemptId = "a1" })
            .On("connection.test", _ => new ConnectionTestResponse { Succeeded = true, Milliseconds = 123, ExitAddress = "192.0.2.7" })
            .On("connection.details", _ => new ConnectionDetailsResponse { Text = "details from the service" });
        // TestTarget 1 from the saved settings is sent as the test's target.
        var shell = Shell(channel, new UiSettings { TestTarget = 1 });
        // Loads the Connected status before testing.
        await shell.RefreshStatusAsync();

        await shell.Connection.TestConnection.ExecuteAsync(null);
        Assert.Equal(1, ((ConnectionTestRequest)channel.Sent("connection.test")).Target);
        Assert.True(shell.Connection.TestSucceeded);
        // The 123 ms and the exit address are joined with a dot into one line.
        Assert.Equal("Working: answered in 123 ms.  ·  exit address 192.0.2.7", shell.Connection.TestResultText);

        // A failed connection drops the old result and offers its details to copy.
        string copied = null;
        shell.Connection.CopyToClipboard = text => copied = text;
        // A Failed push clears the old test result and enables CopyDetails.
        channel.Raise("connection", new ConnectionStatusReport { State = ConnectionState.Failed, LastFailure = new ConnectionFailure { Code = 1204, CodeName = "ServerUnreachable" } });
        Assert.Null(shell.Connection.TestResultText);
        Assert.True(shell.Connection.CopyDetails.CanExecute(null));
        // CopyDetails asks connection.details and hands its text to the CopyToClipboard hook set
        // above.
        await shell.Connection.CopyDetails.ExecuteAsync(null);
        Assert.Equal("details from the service", copied);
        Assert.Equal("Details copied to the clipboard.", shell.Connection.CopyFeedback);
    }

    [Fact]
    public async Task DuplicatesRemovesAndMeasuresServers()
    {
        // The duplicate and remove handlers change this shared reply, so each later profiles.list
        // sees the change.
        var list = new ProfileListResponse();
        list.Profiles.Add(Summary("p1", "Frankfurt"));
        list.Profiles.Add(Summary("p2", "Paris"));
        // Two servers were considered and one could not be measured; only p2 has a result.
        var measured = new MeasureAllResponse { Considered = 2, Unmeasured = 1 };
        measured.Results.Add(new LatencyResponse { ProfileId = "p2", Milliseconds = 80, Reachable = true });
        var channel = new FakeServiceChannel()
            .On("profiles.list", _ => list)
            .On("profiles.duplicate", _ => { list.Profiles.Add(Summary("p3", "Frankfurt 2")); return new ProfileEditable { ProfileId = "p3" }; })
            .On("profiles.remove", sent => { list.Profiles.Remove(list.Profiles.Single(p => p.Id == ((ProfileIdRequest)sent).ProfileId)); return sent; })
            .On("profiles.measure", _ => measured);
        var settings = new UiSettings();
        var shell = Shell(channel, settings);
        await shell.ReloadProfilesAsync();
        shell.Navigate.Execute(ShellPage.Servers);

        // The copy p3 becomes the selection and is also written to the settings object passed in.
        await shell.Profiles.Duplicate.ExecuteAsync(shell.Profiles.Find("p1"));
        Assert.Equal("p1", ((ProfileIdRequest)channel.Sent("profiles.duplicate")).ProfileId);
        Assert.Equal("p3", shell.Profiles.Selected.Id);
        Assert.Equal("p3", settings.SelectedProfileId);

        // Declining the confirmation sends no remove.
        shell.ConfirmAsync = (title, body) => Task.FromResult(false);
        await shell.Profiles.Delete.ExecuteAsync(shell.Profiles.Find("p3"));
        Assert.Equal(0, channel.Count("profiles.remove"));
        // Answers yes only to this title. The remove then goes out for p3, and p3 is gone from the
        // list.
        shell.ConfirmAsync = (title, body) => Task.FromResult(title == "Delete this server?");
        await shell.Profiles.Delete.ExecuteAsync(shell.Profiles.Find("p3"));
        Assert.Equal("p3", ((ProfileIdRequest)channel.Sent("profiles.remove")).ProfileId);
        Assert.Null(shell.Profiles.Find("p3"));
        shell.Profiles.SelectById("p1");
        shell.ConfirmAsync = (title, body) => Task.FromResult(false);
        // Removing the selection also asks first; declined, the remove count stays at one.
        await shell.Profiles.Remove.ExecuteAsync(null);
        Assert.Equal(1, channel.Count("profiles.remove"));

        shell.Profiles.Sort = ProfileSort.Latency;
        // With Latency sort, p2 measured at 80 ms comes before p1, which has no measurement.
        await shell.Profiles.MeasureAll.ExecuteAsync(null);
        Assert.Equal(new[] { "p2", "p1" }, shell.Profiles.Items.Select(i => i.Id));
        Assert.Equal("80 ms", shell.Profiles.Items[0].LatencyText);
        // Unmeasured 1 fills the count in this text.
        Assert.Equal("1 server(s) could not be measured.", shell.Profiles.UnmeasuredText);
        // IsMeasuringAll is false again once the command has finished.
        Assert.False(shell.Profiles.IsMeasuringAll);
    }

    [Fact]
    public async Task TheChannelCallsTheServiceAndHearsItsEventsOverThePipe()
    {
        // ServiceChannel always opens the service's own pipe name, so the test serves that name.
        using (var pipe = new NamedPipeServerStream(IpcEndpoint.DefaultPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
        using (var channel = new ServiceChannel())
        {
            // TrySetResult keeps the first event and ignores any later one.
            var heard = new TaskCompletionSource<ServiceEventArgs>();
            channel.ServiceEvent += (s, e) => heard.TrySetResult(e);
            // Read and Answer use the same frame codec and JSON helpers as the channel.
            IpcEnvelope Read() => IpcJson.TryDeserialize<IpcEnvelope>(IpcFrameCodec.ReadFrame(pipe));
            void Answer(IpcEnvelope request, object payload) =>
                IpcFrameCodec.WriteFrame(pipe, IpcJson.Serialize(IpcEnvelope.CreateResponse(request.MessageId, request.Method, IpcJson.Serialize(payload))));
            // The server runs on another thread. It expects the topic subscription first and the
            // ping second, answers both, pushes one update event, and returns the topics it was
            // asked for.
            var serving = Task.Run(() =>
            {
                pipe.WaitForConnection();
                IpcEnvelope subscribe = Read();
                // Echoes the requested topics back as the subscribed set.
                var topics = new SubscriptionResponse { Topics = IpcJson.TryDeserialize<SubscriptionRequest>(subscribe.Payload).Topics };
                Answer(subscribe, topics);
                IpcEnvelope ping = Read();
                Answer(ping, new PingResponse { Nonce = IpcJson.TryDeserialize<PingRequest>(ping.Payload).Nonce });
                IpcFrameCodec.WriteFrame(pipe, IpcJson.Serialize(IpcEnvelope.CreateEvent("update", IpcJson.Serialize(new UpdateStatusPayload { Stage = UpdateStage.ReadyToInstall }))));
                return topics.Topics;
            });

            // Because the server reads the subscription before the ping, the channel must
            // subscribe before the ping below goes out.
            channel.Start();
            ServiceCallResult<PingResponse> answered = await channel.CallAsync<PingResponse>(IpcMethods.Ping, new PingRequest { Nonce = "n1" }, TimeSpan.FromSeconds(10));
            Assert.True(answered.Succeeded);
            Assert.Equal("n1", answered.Value.Nonce);
            Assert.Equal(ServiceLinkState.Connected, channel.LinkState);

            // Waits at most ten seconds for the pushed event, so a lost event fails the test
            // instead of hanging it.
            Assert.Same(heard.Task, await Task.WhenAny(heard.Task, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.Equal("update", heard.Task.Result.Topic);
            Assert.Equal(UpdateStage.ReadyToInstall, IpcJson.TryDeserialize<UpdateStatusPayload>(heard.Task.Result.Payload).Stage);
            // The channel asked for connection, profiles and update, in that order.
            Assert.Equal(new[] { "connection", "profiles", "update" }, await serving);
        }
    }
}
