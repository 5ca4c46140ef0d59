using System.Linq;
using Brinoto.Core.Profiles;
using Brinoto.Core.Secrets;
using Brinoto.Engines;
using Brinoto.Engines.SingBox;
using Brinoto.Engines.Xray;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brinoto.Tests.Engines;

public class EngineConfigurationTests
{
    private const string Uuid = "b831381d-6324-4d53-ad4f-8cda48b30811";

    private static Profile Build(ProxyProtocol protocol, string? method = null)
    {
        var profile = new Profile("p1", protocol, new ServerEndpoint("proxy.example.org", 8443));
        profile.Credentials.UserId = new Secret(Uuid);
        profile.Credentials.Password = new Secret("pass-word");
        profile.Credentials.EncryptionMethod = method;
        profile.Credentials.AlterId = 0;
        return profile;
    }

    private static JObject Render(Profile profile)
    {
        var plan = new ConnectionPlan(profile, new LocalInboundSettings(51080, true)) { PinnedServerAddress = "203.0.113.7" };
        EngineConfigDocument document = new XrayEngine().BuildConfiguration(plan);
        Assert.Equal(ConfigDelivery.StandardInput, document.Delivery);
        Assert.DoesNotContain(Uuid, document.SafeSummary);
        return JObject.Parse(document.Content.Reveal());
    }

    [Theory]
    [InlineData(ProxyProtocol.Vless, "vless", null)]
    [InlineData(ProxyProtocol.Vmess, "vmess", null)]
    [InlineData(ProxyProtocol.Trojan, "trojan", null)]
    [InlineData(ProxyProtocol.Shadowsocks, "shadowsocks", "2022-blake3-aes-128-gcm")]
    public void XrayConfigurationCarriesEachProtocolAsXrayReadsIt(ProxyProtocol protocol, string name, string? method)
    {
        JObject root = Render(Build(protocol, method));

        JToken inbound = root["inbounds"].Single();
        Assert.Equal("socks", (string)inbound["protocol"]);
        Assert.Equal("127.0.0.1", (string)inbound["listen"]);
        Assert.Equal(51080, (int)inbound["port"]);
        Assert.True((bool)inbound["settings"]["udp"]);
        Assert.Equal("noauth", (string)inbound["settings"]["auth"]);

        JToken outbound = root["outbounds"].Single();
        Assert.Equal(name, (string)outbound["protocol"]);
        Assert.Equal(XrayEngine.ProxyOutboundTag, (string)outbound["tag"]);
        // Plain TCP names its network and adds no security layer.
        Assert.Equal("tcp", (string)outbound["streamSettings"]["network"]);
        Assert.Null(outbound["streamSettings"]["security"]);

        JToken settings = outbound["settings"];
        JToken server = protocol == ProxyProtocol.Vless || protocol == ProxyProtocol.Vmess
            ? settings["vnext"].Single()
            : settings["servers"].Single();
        // The dial address is the pinned one, not the host name.
        Assert.Equal("203.0.113.7", (string)server["address"]);
        Assert.Equal(8443, (int)server["port"]);
        switch (protocol)
        {
            case ProxyProtocol.Vless:
                Assert.Equal(Uuid, (string)server["users"].Single()["id"]);
                Assert.Equal("none", (string)server["users"].Single()["encryption"]);
                break;
            case ProxyProtocol.Vmess:
                Assert.Equal(Uuid, (string)server["users"].Single()["id"]);
                Assert.Equal(0, (int)server["users"].Single()["alterId"]);
                Assert.Equal("auto", (string)server["users"].Single()["security"]);
                break;
            case ProxyProtocol.Trojan:
                Assert.Equal("pass-word", (string)server["password"]);
                break;
            default:
                Assert.Equal(method, (string)server["method"]);
                Assert.Equal("pass-word", (string)server["password"]);
                break;
        }
    }

    [Fact]
    public void XrayStreamSettingsFollowTransportAndSecurity()
    {
        Profile profile = Build(ProxyProtocol.Vless);
        profile.Credentials.Flow = "xtls-rprx-vision";
        profile.Transport = new TransportSettings(TransportKind.WebSocket) { Path = "/ws", Host = "cdn.example.org" };
        profile.Security = new SecuritySettings(SecurityKind.Tls) { ServerName = "sni.example.org" };
        profile.Security.AlpnProtocols.Add("h2");

        JToken outbound = Render(profile)["outbounds"].Single();
        Assert.Equal("xtls-rprx-vision", (string)outbound["settings"]["vnext"].Single()["users"].Single()["flow"]);
        JToken stream = outbound["streamSettings"];
        Assert.Equal("ws", (string)stream["network"]);
        Assert.Equal("/ws", (string)stream["wsSettings"]["path"]);
        Assert.Equal("cdn.example.org", (string)stream["wsSettings"]["host"]);
        Assert.Equal("tls", (string)stream["security"]);
        Assert.Equal("sni.example.org", (string)stream["tlsSettings"]["serverName"]);
        Assert.False((bool)stream["tlsSettings"]["allowInsecure"]);
        Assert.Equal("h2", (string)stream["tlsSettings"]["alpn"].Single());

        profile.Transport = new TransportSettings(TransportKind.Grpc) { ServiceName = "svc" };
        profile.Security = new SecuritySettings(SecurityKind.Reality) { RealityPublicKey = "pk", RealityShortId = "ab" };
        stream = Render(profile)["outbounds"].Single()["streamSettings"];
        Assert.Equal("grpc", (string)stream["network"]);
        Assert.Equal("svc", (string)stream["grpcSettings"]["serviceName"]);
        Assert.Equal("reality", (string)stream["security"]);
        // Reality falls back to the profile's host as server name and to the chrome fingerprint.
        Assert.Equal("proxy.example.org", (string)stream["realitySettings"]["serverName"]);
        Assert.Equal("chrome", (string)stream["realitySettings"]["fingerprint"]);
    }

    [Theory]
    [InlineData("aes-256-gcm", CompatibilityPolicy.SecureOnly, EngineCompatibilityVerdict.Supported)]
    [InlineData("none", CompatibilityPolicy.SecureOnly, EngineCompatibilityVerdict.RefusedByPolicy)]
    [InlineData("none", CompatibilityPolicy.AllowWeakCiphers, EngineCompatibilityVerdict.SupportedUnderCompatibilityPolicy)]
    [InlineData("rc4-md5", CompatibilityPolicy.AllowWeakCiphers, EngineCompatibilityVerdict.CipherNotImplemented)]
    [InlineData("some-new-cipher", CompatibilityPolicy.AllowWeakCiphers, EngineCompatibilityVerdict.Unmeasured)]
    public void XrayJudgesShadowsocksCiphersByPolicy(string method, CompatibilityPolicy policy, EngineCompatibilityVerdict expected)
    {
        var plan = new ConnectionPlan(Build(ProxyProtocol.Shadowsocks, method), new LocalInboundSettings(51080), policy);
        Assert.Equal(expected, new XrayEngine().Evaluate(plan).Verdict);
    }

    [Fact]
    public void XrayRefusesToRenderWhatItCannotCarry()
    {
        Profile quic = Build(ProxyProtocol.Vless);
        quic.Transport = new TransportSettings(TransportKind.Quic);
        Assert.Equal(EngineCompatibilityVerdict.TransportNotImplemented,
            new XrayEngine().Evaluate(new ConnectionPlan(quic, new LocalInboundSettings(51080))).Verdict);
        Assert.Throws<EngineConfigurationException>(() => Render(quic));
        Assert.Throws<EngineConfigurationException>(() => Render(Build(ProxyProtocol.Shadowsocks, "none")));
    }

    [Fact]
    public void SingBoxTunnelConfigurationLeavesRoutingToTheJournal()
    {
        var settings = new TunnelSettings { LocalProxyPort = 51081 };
        var engine = new SingBoxTunnelEngine();
        EngineConfigDocument document = engine.BuildConfiguration(settings);
        Assert.Equal(ConfigDelivery.TemporaryFile, document.Delivery);
        Assert.Equal("tunnel.json", document.FileName);

        JObject root = JObject.Parse(document.Content.Reveal());
        JToken tun = root["inbounds"].Single();
        Assert.Equal("tun", (string)tun["type"]);
        Assert.False((bool)tun["auto_route"]);
        Assert.False((bool)tun["strict_route"]);
        Assert.False((bool)tun["auto_redirect"]);

        JToken socks = root["outbounds"].Single();
        Assert.Equal("socks", (string)socks["type"]);
        Assert.Equal("127.0.0.1", (string)socks["server"]);
        Assert.Equal(51081, (int)socks["server_port"]);
        Assert.Equal("5", (string)socks["version"]);
        Assert.Equal(new[] { "run", "-c", @"C:\state\tunnel.json" }, engine.BuildArguments(@"C:\state\tunnel.json"));

        // The port left unset, and a name Windows would not take, are both refused.
        Assert.Throws<EngineConfigurationException>(() => engine.BuildConfiguration(new TunnelSettings()));
        Assert.Throws<EngineConfigurationException>(() => engine.BuildConfiguration(new TunnelSettings { LocalProxyPort = 1, InterfaceName = "Bri noto" }));
    }
}
