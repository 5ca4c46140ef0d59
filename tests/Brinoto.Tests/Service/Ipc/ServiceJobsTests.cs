/*
 * Tests of the service's request handling, mostly driven through an IpcHarness created and
 * disposed by each test: Ok is used for calls expected to succeed and yields their typed answer,
 * while Fail yields the error code of a refused call, and pushed events and subscribed topics are
 * read back from the harness's client. The last test skips the harness and builds a
 * RequestDispatcher directly around a handler that always throws, to see how a handler fault is
 * reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Diagnostics;
using Brinoto.Core.Errors;
using Brinoto.Diagnostics.Logging;
using Brinoto.Diagnostics.Redaction;
using Brinoto.Service.Ipc;
using Newtonsoft.Json;
using Xunit;

namespace Brinoto.Tests.Service.Ipc;

public sealed class ServiceJobsTests
{
    [Fact]
    public void PingInfoAndStatusAnswer()
    {
        using var ipc = new IpcHarness();
        PingResponse pong = ipc.Ok<PingResponse>(IpcMethods.Ping, new PingRequest { Nonce = "n-1" });
        Assert.Equal("n-1", pong.Nonce);
        // The server's clock is only required to be within a minute of the test's, so small
        // differences between the two readings never fail the test.
        Assert.True(Math.Abs((DateTime.UtcNow - pong.ServerUtc).TotalMinutes) < 1);

        ServiceInfoResponse info = ipc.Ok<ServiceInfoResponse>(IpcMethods.ServiceInfo);
        Assert.Equal(ContractVersion.Display, info.ContractVersion);
        Assert.False(string.IsNullOrEmpty(info.ServiceVersion));
        // The host was created moments earlier, so its uptime has to fall between zero and one
        // minute.
        Assert.InRange(info.UptimeSeconds, 0, 60);

        StatusResponse status = ipc.Ok<StatusResponse>(IpcMethods.StatusGet);
        Assert.Equal(ConnectionState.Disconnected, status.State);
        Assert.Null(status.ActiveProfileId);
    }

    [Fact]
    public void SubscribedClientGetsTheProfilesEventAfterAChangeAndNoneAfterUnsubscribing()
    {
        using var ipc = new IpcHarness();
        SubscriptionResponse subscribed = ipc.Ok<SubscriptionResponse>(IpcMethods.EventsSubscribe,
            new SubscriptionRequest { Topics = { IpcMethods.TopicProfiles, IpcMethods.TopicLog } });
        // Sorting makes the check independent of the order the service lists its topics in.
        Assert.Equal(new[] { "log", "profiles" }, subscribed.Topics.OrderBy(t => t));

        ipc.Ok<ProfileImportResponse>(IpcMethods.ProfilesAdd, new ProfileLinkRequest { Link = ProfileLinks.Trojan });
        // The profiles event carries an empty JSON object as its payload.
        Assert.Contains(ipc.Client.Events, e => e.Key == "profiles" && e.Value == "{}");

        // Unsubscribing answers with the topics still held, which leaves only log here.
        Assert.Equal(new[] { "log" }, ipc.Ok<SubscriptionResponse>(IpcMethods.EventsUnsubscribe,
            new SubscriptionRequest { Topics = { IpcMethods.TopicProfiles } }).Topics);
        // Events from the earlier add are cleared, so the check below sees only what the removal
        // pushed.
        ipc.Client.Events.Clear();
        ipc.Ok<ProfileIdRequest>(IpcMethods.ProfilesRemove, new ProfileIdRequest { ProfileId = ipc.Host.Profiles.All()[0].Id });
        Assert.DoesNotContain(ipc.Client.Events, e => e.Key == "profiles");
    }

    [Fact]
    public void SubscriptionRequestsWithUnknownOrTooManyTopicsChangeNothing()
    {
        using var ipc = new IpcHarness();
        var tooMany = new SubscriptionRequest();
        // Seventeen entries, all the same known topic.
        for (int i = 0; i < 17; i++) tooMany.Topics.Add(IpcMethods.TopicLog);
        Assert.Equal(ErrorCode.MalformedPayload, ipc.Fail(IpcMethods.EventsSubscribe, tooMany));
        // One misspelt topic fails the whole request even though log is valid.
        Assert.Equal(ErrorCode.MalformedPayload, ipc.Fail(IpcMethods.EventsSubscribe,
            new SubscriptionRequest { Topics = { IpcMethods.TopicLog, "profiles.changd" } }));
        // A payload whose property name does not match the request shape is answered with
        // InvalidRequest, which is distinct from the MalformedPayload given for bad topic values.
        Assert.Equal(ErrorCode.InvalidRequest, ipc.Fail(IpcMethods.EventsSubscribe, "{\"Topic\":[]}"));
        // None of the three refused requests left a subscription behind.
        Assert.Empty(ipc.Client.Topics);
    }

    [Fact]
    public void SnapshotIsCapturedPlainOrRedacted()
    {
        using var ipc = new IpcHarness();
        // With no payload the snapshot is captured unredacted.
        SnapshotResponse plain = ipc.Ok<SnapshotResponse>(IpcMethods.DiagnosticsSnapshot);
        SnapshotResponse redacted = ipc.Ok<SnapshotResponse>(IpcMethods.DiagnosticsSnapshot, new SnapshotRequest { Redact = true });
        Assert.False(plain.Redacted);
        Assert.True(redacted.Redacted);

        NetworkSnapshot before = JsonConvert.DeserializeObject<NetworkSnapshot>(plain.SnapshotJson)!;
        NetworkSnapshot after = JsonConvert.DeserializeObject<NetworkSnapshot>(redacted.SnapshotJson)!;
        Assert.Equal("Brinoto.Service", before.ToolVersion);
        // Redaction keeps every adapter and only rewrites fields.
        Assert.Equal(before.Adapters.Count, after.Adapters.Count);
        Assert.All(after.Adapters, a => Assert.True(string.IsNullOrEmpty(a.PhysicalAddress) || a.PhysicalAddress == SupportTextRedactor.AddressPlaceholder));
        // The plain capture holds no placeholder, so any placeholder in the redacted one was put
        // there by redaction.
        Assert.DoesNotContain(before.Adapters, a => a.PhysicalAddress == SupportTextRedactor.AddressPlaceholder);
    }

    [Fact]
    public void OnlyContractMethodsAreRegisteredOrServed()
    {
        using var ipc = new IpcHarness();
        // Every registered handler names a contract method, and every contract method but the
        // two that need a journal has a handler.
        Assert.Equal(IpcMethods.AllMethods.Except(new[] { IpcMethods.ConnectionConnect, IpcMethods.ConnectionDisconnect }).OrderBy(m => m),
            ipc.Dispatcher.RegisteredMethods.OrderBy(m => m));

        // A contract method with no handler is answered as a version mismatch.
        Assert.Equal(ErrorCode.UnsupportedVersion, ipc.Fail(IpcMethods.ConnectionConnect, new ConnectRequest { ProfileId = "x" }));
    }

    [Fact]
    public void AHandlerFaultIsAnsweredWithoutDetail()
    {
        // The logger has no sinks, so the handler's fault is logged nowhere the test can see.
        var dispatcher = new RequestDispatcher(new[] { new NamedHandler(IpcMethods.Ping) }, new Logger("t", new List<ILogSink>()));
        RequestResult result = dispatcher.Dispatch(IpcMethods.Ping, null, new RequestContext("c", null, new TestClient()));
        Assert.Equal(ErrorCode.Internal, result.Error.Code);
        // The exception's message must not reach the error detail sent back to the client.
        Assert.DoesNotContain("boom", result.Error.TechnicalDetail);
    }

    private sealed class NamedHandler : IRequestHandler
    {
        public NamedHandler(string method) { Method = method; }
        public string Method { get; }
        public bool IsExpensive => false;
        /// <summary>
        /// Every call throws, which is how the test produces a handler fault.
        /// </summary>
        public RequestResult Handle(string payloadJson, RequestContext context) => throw new InvalidOperationException("boom");
    }
}
