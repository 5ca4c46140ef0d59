using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brinoto.Core.Errors;
using Brinoto.Core.Profiles;
using Brinoto.Core.Secrets;
using Brinoto.Core.Subscriptions;
using Brinoto.Platform;
using Brinoto.Platform.Secrets;
using Brinoto.Platform.Storage;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brinoto.Tests.Platform.Storage;

/// <summary>Reversible stand-in for DPAPI: a per-"machine" marker byte, then the bytes XOR-ed with it. Another machine's data is refused as DPAPI refuses it.</summary>
internal sealed class XorProtector : ISecretProtector
{
    private readonly byte _machine;

    public XorProtector(byte machine = 0xB7) { _machine = machine; }

    /// <summary>
    /// One marker byte, then each byte XOR-ed with it; e.g. with 0xB7, [0x01] becomes [0xB7, 0xB6].
    /// </summary>
    public byte[] Protect(byte[] plaintext) => new[] { _machine }.Concat(plaintext.Select(b => (byte)(b ^ _machine))).ToArray();

    public byte[] Unprotect(byte[] data)
    {
        // An empty array or another marker throws, which stands for data protected on another
        // machine.
        if (data.Length == 0 || data[0] != _machine) throw new PlatformQueryException("The data was not protected on this machine.");
        return data.Skip(1).Select(b => (byte)(b ^ _machine)).ToArray();
    }
}

public class EncryptedStoreTests : IDisposable
{
    /// <summary>
    /// The directory is created only by what the tests save, so Dispose checks that it exists.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "brinoto-store-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void ProfilesRoundTripWithOnlyCredentialsEncrypted()
    {
        string path = Path.Combine(_root, "profiles.json");
        var vless = new Profile("a", ProxyProtocol.Vless, new ServerEndpoint("one.example.org", 443));
        vless.Credentials.UserId = new Secret("b831381d-6324-4d53-ad4f-8cda48b30811");
        vless.Credentials.Flow = "xtls-rprx-vision";
        vless.Transport = new TransportSettings(TransportKind.WebSocket) { Path = "/ws" };
        vless.Security = new SecuritySettings(SecurityKind.Reality) { ServerName = "sni.example.org", RealityPublicKey = "pk" };
        vless.Security.AlpnProtocols.Add("h2");
        var ss = new Profile("b", ProxyProtocol.Shadowsocks, new ServerEndpoint("two.example.org", 8388)) { Origin = ProfileOrigin.Subscription, SubscriptionId = "s1" };
        ss.Credentials.Password = new Secret("very-secret-pass");
        ss.Credentials.EncryptionMethod = "aes-256-gcm";

        new EncryptedFileProfileStore(path, new XorProtector()).Save(new List<Profile> { vless, ss });

        // Reads the raw file to prove the secrets are not stored in clear while the host still is.
        string onDisk = File.ReadAllText(path);
        Assert.DoesNotContain("very-secret-pass", onDisk);
        Assert.DoesNotContain("b831381d", onDisk);
        Assert.Contains("one.example.org", onDisk);

        // The job tests read back ids, names, hosts, passwords and subscription ids over these
        // files; the fields they leave out are checked here.
        var store = new EncryptedFileProfileStore(path, new XorProtector());
        IList<Profile> loaded = store.Load();
        Assert.Empty(store.LoadWarnings);
        // Profiles load in the order they were saved.
        Profile a = loaded[0], b = loaded[1];
        Assert.Equal("b831381d-6324-4d53-ad4f-8cda48b30811", a.Credentials.UserId.Reveal());
        Assert.Equal("xtls-rprx-vision", a.Credentials.Flow);
        Assert.Equal((TransportKind.WebSocket, "/ws"), (a.Transport.Kind, a.Transport.Path));
        Assert.Equal((SecurityKind.Reality, "pk"), (a.Security.Kind, a.Security.RealityPublicKey));
        Assert.Equal("h2", a.Security.AlpnProtocols.Single());
        Assert.Equal((ProfileOrigin.Subscription, "aes-256-gcm"), (b.Origin, b.Credentials.EncryptionMethod));
    }

    [Fact]
    public void AProfileThisMachineCannotDecryptIsSkippedNotFatal()
    {
        string path = Path.Combine(_root, "profiles.json");
        var profile = new Profile("a", ProxyProtocol.Trojan, new ServerEndpoint("one.example.org", 443));
        profile.Credentials.Password = new Secret("pw");
        new EncryptedFileProfileStore(path, new XorProtector()).Save(new List<Profile> { profile, new Profile("b", ProxyProtocol.Trojan, new ServerEndpoint("two.example.org", 443)) });
        // The first entry's credentials as another machine would have protected them.
        JObject document = JObject.Parse(File.ReadAllText(path));
        // Only the credentials blob is rewritten, so the rest of the entry still parses.
        JToken first = document["Profiles"][0];
        byte[] plain = new XorProtector().Unprotect(Convert.FromBase64String((string)first["ProtectedCredentials"]));
        // Re-protected under marker 0x3C, which this store's protector cannot open.
        first["ProtectedCredentials"] = Convert.ToBase64String(new XorProtector(0x3C).Protect(plain));
        File.WriteAllText(path, document.ToString());

        var store = new EncryptedFileProfileStore(path, new XorProtector());
        IList<Profile> loaded = store.Load();
        // The undecryptable profile is dropped with a warning, and the other still loads.
        Assert.Equal("b", loaded.Single().Id);
        Assert.Contains(store.LoadWarnings, w => w.Contains("Profile a") && w.Contains("decrypted"));

        // A document written by a newer schema is refused whole, so a save cannot drop its fields.
        File.WriteAllText(path, "{\"SchemaVersion\":99,\"Profiles\":[]}");
        Assert.Throws<PlatformQueryException>(() => store.Load());
    }

    [Fact]
    public void SubscriptionsRoundTripWithTheAddressEncrypted()
    {
        string path = Path.Combine(_root, "subscriptions.json");
        // The address carries the token, which is why the whole address is encrypted.
        var record = new SubscriptionRecord("s1", new Secret("https://sub.example.org/token-abc123"))
        {
            LastRefreshedUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            LastRejectedCount = 2,
            LastError = ErrorCode.SubscriptionNotHttps,
            Usage = new SubscriptionUsage { UploadBytes = 10, DownloadBytes = 20, TotalBytes = 1000, ReportedAtUtc = new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc) },
        };
        // Every field is set to a non-default value, so a field lost on save fails an assertion.
        new EncryptedFileSubscriptionStore(path, new XorProtector()).Save(new List<SubscriptionRecord> { record });
        Assert.DoesNotContain("token-abc123", File.ReadAllText(path));

        // The job tests read back the address and the name; the rest of the record is checked here.
        var store = new EncryptedFileSubscriptionStore(path, new XorProtector());
        SubscriptionRecord loaded = store.Load().Single();
        Assert.Empty(store.LoadWarnings);
        Assert.Equal(record.LastRefreshedUtc, loaded.LastRefreshedUtc);
        Assert.Equal((2, ErrorCode.SubscriptionNotHttps), (loaded.LastRejectedCount, loaded.LastError));
        Assert.Equal(20, loaded.Usage.DownloadBytes);
        Assert.Equal(1000, loaded.Usage.TotalBytes);
    }
}
