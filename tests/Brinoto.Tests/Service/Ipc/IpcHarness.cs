using System;
using System.Collections.Generic;
using System.IO;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Platform.Secrets;
using Brinoto.Platform.Storage;
using Brinoto.Platform.Subscriptions;
using Brinoto.Service;
using Brinoto.Service.Ipc;
using Xunit;

namespace Brinoto.Tests.Service.Ipc;

/// <summary>
/// The handlers and dispatcher as <see cref="ServiceHost"/> composes them (without the pipe): each
/// request goes straight to the dispatcher and the reply is read back as the client reads it.
/// </summary>
internal sealed class IpcHarness : IDisposable
{
    /// <summary>
    /// The security policy is passed only because the host needs one.
    /// </summary>
    public readonly ServiceHost Host = new ServiceHost("Brinoto.Tests", IpcSecurityPolicy.CreateForIdentities(new System.Security.Principal.SecurityIdentifier("S-1-5-18")), null);
    public readonly RequestDispatcher Dispatcher;
    public readonly TestClient Client = new TestClient();
    public readonly FeedFetcher Fetcher;

    public IpcHarness(IProfileStore? profiles = null, ISubscriptionStore? subscriptions = null,
        IDnsPreferenceStore? dns = null, FeedFetcher? fetcher = null)
    {
        Fetcher = fetcher ?? new FeedFetcher();
        Host.UseStores(profiles ?? new InMemoryProfileStore(), subscriptions ?? new InMemorySubscriptionStore(),
            dns ?? new InMemoryDnsPreferenceStore(), Fetcher);
        Dispatcher = Host.Compose(false);
        // Attached before any request, so every event lands in Client.Events.
        Host.Events.Attach(Client);
    }

    /// <summary>A harness over the encrypted file stores and dns.json under <paramref name="root"/>.</summary>
    public static IpcHarness OverFiles(string root, FeedFetcher? fetcher = null)
    {
        // One protector and key file under root, so a second harness over the same root can
        // decrypt what the first saved.
        var protector = new DpapiSecretProtector(new FileEntropySource(Path.Combine(root, "store.key")));
        return new IpcHarness(new EncryptedFileProfileStore(Path.Combine(root, "profiles.json"), protector),
            new EncryptedFileSubscriptionStore(Path.Combine(root, "subscriptions.json"), protector),
            new FileDnsPreferenceStore(Path.Combine(root, "dns.json")), fetcher);
    }

    public RequestResult Send(string method, object? payload = null)
    {
        // A string payload is sent as it stands, so tests can send malformed JSON; anything else
        // is serialised.
        return Dispatcher.Dispatch(method, payload == null ? null : payload as string ?? IpcJson.Serialize(payload),
            new RequestContext("c1", "tester", Client));
    }

    /// <summary>Sends and expects a success, read back strictly as the client reads it.</summary>
    public T Ok<T>(string method, object? payload = null) where T : class
    {
        RequestResult result = Send(method, payload);
        Assert.True(result.Succeeded, "Expected " + method + " to succeed but got " + result.Error?.Code);
        // Re-serialising and decoding lets a test see only what survives the wire, as a client
        // would.
        return IpcJson.TryDeserialize<T>(IpcJson.Serialize(result.Payload)) ?? throw new InvalidOperationException("Reply did not decode");
    }

    /// <summary>Sends and expects an error reply; returns its code.</summary>
    public ErrorCode Fail(string method, object? payload = null)
    {
        RequestResult result = Send(method, payload);
        Assert.False(result.Succeeded);
        return result.Error.Code;
    }

    public void Dispose() => Host.Dispose();
}

/// <summary>Plays the connection's part towards the hub and the subscription handler.</summary>
internal sealed class TestClient : IEventTarget, IEventSubscriber
{
    private readonly HashSet<string> _topics = new HashSet<string>();
    public readonly List<KeyValuePair<string, string>> Events = new List<KeyValuePair<string, string>>();

    public string ConnectionId => "c1";
    /// <summary>
    /// A copy, so callers cannot change the subscribed topics.
    /// </summary>
    public IList<string> Topics => new List<string>(_topics);
    public void Subscribe(string topic) => _topics.Add(topic);
    public void Unsubscribe(string topic) => _topics.Remove(topic);
    public bool IsSubscribedTo(string topic) => _topics.Contains(topic);
    /// <summary>
    /// The lock keeps concurrent enqueues from corrupting the list.
    /// </summary>
    public void Enqueue(string topic, string payloadJson) { lock (Events) Events.Add(new KeyValuePair<string, string>(topic, payloadJson)); }
}

/// <summary>Serves subscription bodies from memory, keyed by address.</summary>
internal sealed class FeedFetcher : ISubscriptionFetcher
{
    public readonly Dictionary<string, SubscriptionFetchResult> Answers = new Dictionary<string, SubscriptionFetchResult>();
    public int Calls;

    public SubscriptionFetchResult Fetch(string url)
    {
        // Every call counts, misses included.
        Calls++;
        // An address without a stored answer fails as a 404.
        return Answers.TryGetValue(url, out SubscriptionFetchResult? answer)
            ? answer
            : SubscriptionFetchResult.Failure(ErrorCode.SubscriptionHttpStatus, "404");
    }
}

/// <summary>One link of each kind the parsers read.</summary>
internal static class ProfileLinks
{
    public const string Shadowsocks = "ss://YWVzLTI1Ni1nY206c2VjcmV0@ss.example.com:8388#Node%20A";
    /// <summary>
    /// The host is a bracketed IPv6 literal, so the label must keep the brackets.
    /// </summary>
    public const string Shadowsocks2022 = "ss://2022-blake3-aes-256-gcm:AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8%3D@[2001:db8::7]:443#SS2022";
    /// <summary>
    /// The password is percent-encoded; describe must not echo it decoded.
    /// </summary>
    public const string Trojan = "trojan://p%40ss@trojan.example.com:443?sni=front.example.com&type=ws&path=%2Fws#T";
    public const string Vless = "vless://b831381d-6324-4d53-ad4f-8cda48b30811@vless.example.com:8443?encryption=none&security=reality&sni=www.example.com&fp=chrome&pbk=PUBKEY&sid=ab&type=grpc&serviceName=svc&flow=xtls-rprx-vision#V";
    public const string Vmess = "vmess://eyJ2IjoiMiIsInBzIjoiVk0gbm9kZSIsImFkZCI6InZtZXNzLmV4YW1wbGUuY29tIiwicG9ydCI6NDQzLCJpZCI6IjBkNGYyYjZlLTNjMWEtNGU4Yi05ZjBhLTFiMmMzZDRlNWY2MCIsImFpZCI6IjAiLCJzY3kiOiJhdXRvIiwibmV0Ijoid3MiLCJ0eXBlIjoibm9uZSIsImhvc3QiOiJjZG4uZXhhbXBsZS5jb20iLCJwYXRoIjoiL3YiLCJ0bHMiOiJ0bHMiLCJzbmkiOiJjZG4uZXhhbXBsZS5jb20ifQ==";
    public static readonly string[] All = { Shadowsocks, Shadowsocks2022, Trojan, Vless, Vmess };
}

/// <summary>A scratch directory removed with the test.</summary>
internal sealed class TempRoot : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance, so parallel tests never share files.
    /// </summary>
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brinoto-ipc-" + Guid.NewGuid().ToString("N"));

    public TempRoot() => Directory.CreateDirectory(Path);

    public void Dispose()
    {
        if (Directory.Exists(Path)) Directory.Delete(Path, true);
    }
}
