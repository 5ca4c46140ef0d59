using System.Collections.Generic;
using System.Linq;
using Brinoto.Core.Errors;
using Brinoto.Core.Profiles;
using Brinoto.Core.Profiles.Parsing;
using Brinoto.Tests.Service.Ipc;
using Xunit;

namespace Brinoto.Tests.Core.Profiles;

public class ProfileLinkParsingTests
{
    // The links of the profiles job tests, which check their shape, server and port; only the
    // decoded credentials are checked here.
    [Theory]
    [InlineData(ProfileLinks.Shadowsocks, "", "secret", "aes-256-gcm")]
    [InlineData(ProfileLinks.Shadowsocks2022, "", "AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8=", "2022-blake3-aes-256-gcm")]
    [InlineData(ProfileLinks.Trojan, "", "p@ss", null)]
    [InlineData(ProfileLinks.Vless, "b831381d-6324-4d53-ad4f-8cda48b30811", "", null)]
    [InlineData(ProfileLinks.Vmess, "0d4f2b6e-3c1a-4e8b-9f0a-1b2c3d4e5f60", "", "auto")]
    public void PastedLinkCredentialsAreDecoded(string link, string userId, string password, string? method)
    {
        ProfileCredentials credentials = ProfileLinkParserRegistry.CreateDefault().Parse(link, "p1").Profile.Credentials;

        Assert.Equal(userId, credentials.UserId.Reveal());
        Assert.Equal(password, credentials.Password.Reveal());
        Assert.Equal(method, credentials.EncryptionMethod);
    }

    [Fact]
    public void StreamParametersReachTheProfile()
    {
        ProfileLinkParserRegistry parsers = ProfileLinkParserRegistry.CreateDefault();

        Profile vless = parsers.Parse("vless://id@vless.example.com:443?security=reality&sni=www.example.com&fp=chrome&pbk=PUBKEY&sid=ab&type=grpc&serviceName=svc&flow=xtls-rprx-vision&alpn=h2,http/1.1", "v").Profile;
        Assert.Equal("svc", vless.Transport.ServiceName);
        Assert.Equal("xtls-rprx-vision", vless.Credentials.Flow);
        Assert.Equal(new[] { "www.example.com", "chrome", "PUBKEY", "ab" },
            new[] { vless.Security.ServerName, vless.Security.ClientFingerprint, vless.Security.RealityPublicKey, vless.Security.RealityShortId });
        Assert.Equal(new[] { "h2", "http/1.1" }, vless.Security.AlpnProtocols);

        Profile vmess = parsers.Parse(ProfileLinks.Vmess, "m").Profile;
        Assert.Equal(new[] { "cdn.example.com", "/v", "none", "cdn.example.com" },
            new[] { vmess.Transport.Host, vmess.Transport.Path, vmess.Transport.HeaderType, vmess.Security.ServerName });
        Assert.Equal(0, vmess.Credentials.AlterId);
    }

    [Theory]
    [InlineData("", ErrorCode.MalformedLink)]
    [InlineData("socks://user@h.example.com:1080", ErrorCode.UnsupportedScheme)]
    [InlineData("vless://id@vless.example.com", ErrorCode.InvalidPort)]
    [InlineData("trojan://pw@bad_host!:443", ErrorCode.InvalidServerAddress)]
    [InlineData("trojan://pw@[::1:443", ErrorCode.InvalidServerAddress)]
    [InlineData("trojan://@trojan.example.com:443", ErrorCode.MissingRequiredField)]
    [InlineData("vless://id@vless.example.com:443?type=pigeon", ErrorCode.UnsupportedTransport)]
    [InlineData("vless://id@vless.example.com:443?security=xtls", ErrorCode.UnsupportedSecurity)]
    [InlineData("ss://bm9jb2xvbg==@ss.example.com:8388", ErrorCode.MissingRequiredField)]
    [InlineData("ss://!!!", ErrorCode.InvalidBase64)]
    [InlineData("ss://YWVzLTI1Ni1nY206c2VjcmV0@ss.example.com:8388\u0007", ErrorCode.ForbiddenCharacters)]
    [InlineData("vmess://!!!", ErrorCode.InvalidBase64)]
    [InlineData("vmess://WzEsMl0=", ErrorCode.MalformedLink)]
    [InlineData("vmess://eyJhZGQiOiAidm1lc3MuZXhhbXBsZS5jb20iLCAicG9ydCI6ICI0NDMifQ==", ErrorCode.MissingRequiredField)]
    public void MalformedLinkIsRefusedWithItsCode(string link, ErrorCode expected)
    {
        ProfileParseResult result = ProfileLinkParserRegistry.CreateDefault().Parse(link, "p1");

        Assert.False(result.Succeeded);
        Assert.Null(result.Profile);
        Assert.Equal(expected, result.Error.Code);
    }

    [Fact]
    public void InsecureRequestsAndHiddenCharactersOnlyWarn()
    {
        ProfileParseResult result = ProfileLinkParserRegistry.CreateDefault()
            .Parse("trojan://pw@trojan.example.com:443?allowInsecure=1#%E2%80%AEgnp.exe%20%20x", "p1");

        Assert.True(result.Succeeded);
        Assert.Equal(SecurityKind.Tls, result.Profile.Security.Kind);
        Assert.Equal("gnp.exe x", result.Profile.DisplayName);
        Assert.Equal(new[] { ParseWarning.InsecureCertificateRequestRefused, ParseWarning.DisplayNameSanitized }, result.Warnings);
    }

    [Fact]
    public void MixedPasteIsSplitIntoItsLinks()
    {
        string paste = "My servers:\r\n"
            + "1) vless://id@vless.example.com:443#A, and\u200B trojan://pw@t.example.com:443.\n"
            + "again: vless://id@vless.example.com:443#A\n"
            + "subscription: <https://sub.example.com/token> ftp://ignored.example.com/x\n"
            + "\"ss://YWVzLTI1Ni1nY206c2VjcmV0@ss.example.com:8388\"";

        IList<PastedItem> items = PastedText.Scan(paste);

        Assert.Equal(
            new[]
            {
                "Configuration vless://id@vless.example.com:443#A",
                "Configuration trojan://pw@t.example.com:443",
                "SubscriptionCandidate https://sub.example.com/token",
                "Configuration ss://YWVzLTI1Ni1nY206c2VjcmV0@ss.example.com:8388",
            },
            items.Select(item => item.Kind + " " + item.Text));
    }

    [Fact]
    public void Base64PasteIsDecodedOnce()
    {
        string blob = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            "vless://id@v.example.com:443\ntrojan://pw@t.example.com:443"));

        Assert.Equal(new[] { "vless", "trojan" }, PastedText.Scan(blob).Select(item => item.Scheme));
    }
}
