/*
 * Checks rules that hold across the app rather than single jobs. Every service value has text in
 * both languages, each connection state maps to one button action, failures are sorted into
 * problems, and channel replies are interpreted. The settings file also survives corruption. The
 * tests share Loc.Current and join the App collection; the text check switches language and
 * restores English.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brinoto.App.Localization;
using Brinoto.App.Services;
using Brinoto.App.ViewModels;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Xunit;

namespace Brinoto.Tests.App;

[Collection("App")]
public class AppRulesTests
{
    [Fact]
    public void EveryValueTheServiceSendsHasTextInBothLanguages()
    {
        // Collects each missing key as language:key, so one failure lists them all.
        var missing = new List<string>();
        foreach (string language in new[] { Loc.English, "fa-IR" })
        {
            Loc.Current.Use(language);
            // Keys are checked against whichever language Use has just set.
            void Check(string key) { if (!Loc.Current.Has(key)) { missing.Add(language + ":" + key); } }
            foreach (ConnectionState v in Enum.GetValues(typeof(ConnectionState))) { Check(TextKeys.State(v)); }
            foreach (DegradationCode v in Enum.GetValues(typeof(DegradationCode))) { Check(TextKeys.Degradation(v)); }
            foreach (AnnouncementKind v in Enum.GetValues(typeof(AnnouncementKind))) { Check(TextKeys.Announcement(v)); }
            foreach (SubsystemReport v in Enum.GetValues(typeof(SubsystemReport))) { Check(TextKeys.Subsystem(v)); }
            foreach (ProfileCompatibility v in Enum.GetValues(typeof(ProfileCompatibility))) { Check(TextKeys.Compatibility(v)); }
            foreach (DnsPreferenceMode v in Enum.GetValues(typeof(DnsPreferenceMode))) { Check("DnsMode_" + v); }
            foreach (DnsTransportPreference v in Enum.GetValues(typeof(DnsTransportPreference))) { Check("DnsTransport_" + v); }
            // Each problem needs two texts: its name and its remedy.
            foreach (ConnectionProblem v in Enum.GetValues(typeof(ConnectionProblem))) { Check("Problem_" + v); Check("Problem_" + v + "_Remedy"); }
            foreach (ServiceLinkState v in Enum.GetValues(typeof(ServiceLinkState))) { Check("Link_" + v); }
            foreach (PrimaryAction v in Enum.GetValues(typeof(PrimaryAction))) { Check("ConnectionAction_" + v); }
            // Code names from ErrorInfo's factories plus three checked by name.
            foreach (string code in new[] { ErrorInfo.Unavailable().CodeName, ErrorInfo.Incompatible().CodeName, ErrorInfo.TimedOut().CodeName, "RateLimited", "OperationCancelled", "ConnectionTestTimedOut" })
            {
                Check(TextKeys.Error(code));
            }
        }
        // English is restored before the assertion, which could throw and skip the reset.
        Loc.Current.Use(Loc.English);
        Assert.Empty(missing);
    }

    [Theory]
    [InlineData(ConnectionState.Disconnected, PrimaryAction.Connect)]
    [InlineData(ConnectionState.Preparing, PrimaryAction.Cancel)]
    [InlineData(ConnectionState.Connected, PrimaryAction.Disconnect)]
    [InlineData(ConnectionState.Disconnecting, PrimaryAction.Wait)]
    [InlineData(ConnectionState.RecoveryRequired, PrimaryAction.PutSettingsBack)]
    public void EveryServiceStateGivesTheButtonItsAction(ConnectionState state, PrimaryAction expected)
    {
        var model = new ConnectionViewModel(new FakeServiceChannel(), Loc.Current);
        model.Apply(new ConnectionStatusReport { State = state });
        Assert.Equal(expected, model.PrimaryAction);
        // IsBusy must agree with ConnectionStates.IsInFlight for each listed state.
        Assert.Equal(ConnectionStates.IsInFlight(state), model.IsBusy);
    }

    [Fact]
    public void AUserCancellationIsNotAProblemButATestTimeoutIsWordedAsOne()
    {
        var model = new ConnectionViewModel(new FakeServiceChannel(), Loc.Current);
        var report = new ConnectionStatusReport { State = ConnectionState.Failed, LastFailure = new ConnectionFailure { CodeName = "OperationCancelled" } };
        model.Apply(report);
        // A cancelled operation shows no problem.
        Assert.False(model.HasProblem);

        // Problem 99 lies outside the enum, so it reads as Unknown. Code 1204 is shown as
        // HS-E1204.
        report.LastFailure = new ConnectionFailure { Code = 1204, CodeName = "ServerUnreachable", Problem = 99 };
        model.Apply(report);
        Assert.True(model.HasProblem);
        Assert.Equal(ConnectionProblem.Unknown, model.Problem);
        Assert.Equal("HS-E1204", model.ProblemCode);
    }

    [Fact]
    public void ChannelReadsErrorRepliesAndRefusesUndecodablePayloads()
    {
        var error = new ErrorPayload { Code = 42, UserMessageKey = "Error_RateLimited", TechnicalDetail = "slow down" };
        error.Arguments["seconds"] = "2";
        ServiceCallResult<PingResponse> refused = ServiceChannel.Interpret<PingResponse>(
            IpcEnvelope.CreateResponse("id", IpcMethods.Error, IpcJson.Serialize(error)));
        Assert.Equal("RateLimited", refused.Error.CodeName);
        Assert.Equal(42, refused.Error.Code);
        Assert.Equal("2", refused.Error.Arguments["seconds"]);

        // An incompatibility key maps to ErrorInfo.Incompatible's code instead of the payload's
        // 42.
        error.UserMessageKey = "Error_IpcIncompatible";
        Assert.Equal(ErrorInfo.Incompatible().Code, ServiceChannel.Interpret<PingResponse>(
            IpcEnvelope.CreateResponse("id", IpcMethods.Error, IpcJson.Serialize(error))).Error.Code);

        // A payload with a member PingResponse does not have is also reported as incompatible.
        Assert.Equal(ErrorInfo.Incompatible().Code, ServiceChannel.Interpret<PingResponse>(
            IpcEnvelope.CreateResponse("id", IpcMethods.Ping, "{\"Unknown\":1}")).Error.Code);

        ServiceCallResult<PingResponse> answered = ServiceChannel.Interpret<PingResponse>(
            IpcEnvelope.CreateResponse("id", IpcMethods.Ping, IpcJson.Serialize(new PingResponse { Nonce = "n" })));
        Assert.True(answered.Succeeded);
        Assert.Equal("n", answered.Value.Nonce);
    }

    [Fact]
    public void SettingsSurviveACorruptFileAndRoundTrip()
    {
        string folder = Path.Combine(Path.GetTempPath(), "brinoto-ui-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(folder, "ui-settings.json");
        try
        {
            Directory.CreateDirectory(folder);
            // Truncated JSON with an unknown theme value; Load falls back to defaults instead of
            // throwing.
            File.WriteAllText(path, "{\"Theme\": \"Purple\", \"Notifications\": ");
            var store = new UiSettingsStore(path);
            UiSettings loaded = store.Load();
            // Defaults: notifications and update checks on, theme System.
            Assert.True(loaded.Notifications);
            Assert.True(loaded.AutomaticUpdateChecks);
            Assert.Equal(ThemePreference.System, loaded.Theme);

            loaded.Language = "fa-IR";
            loaded.OnClose = CloseAction.ExitInterface;
            // Two saves over the same path, after which no .tmp file may remain beside it.
            store.Save(loaded);
            store.Save(loaded);
            UiSettings again = new UiSettingsStore(path).Load();
            Assert.Equal("fa-IR", again.Language);
            Assert.Equal(CloseAction.ExitInterface, again.OnClose);
            Assert.False(File.Exists(path + ".tmp"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
