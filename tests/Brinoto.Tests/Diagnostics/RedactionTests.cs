using Brinoto.Diagnostics.Redaction;
using Xunit;

namespace Brinoto.Tests.Diagnostics;

public class RedactionTests
{
    [Theory]
    [InlineData(null, "")]
    [InlineData("fetch https://sub.example.com/list?token=1 failed", "fetch [url] failed")]
    [InlineData("user CONTOSO\\alice signed in", "user [account] signed in")]
    [InlineData("log at C:\\Users\\Name\\service.log", "log at C:\\Users\\Name\\service.log")]
    [InlineData("log at C:\\Program Files\\Brinoto\\service.log", "log at C:\\Program Files\\Brinoto\\service.log")]
    [InlineData("host=10.1.2.3 via 127.0.0.1", "host=[address] via 127.0.0.1")]
    [InlineData("engine version=136.0.7103.94 1.2.3.4.5", "engine version=136.0.7103.94 1.2.3.4.5")]
    [InlineData("gateway fe80::1 and 2001:db8:0:0:1 at 12:30:45, ::1 kept", "gateway [address] and [address] at 12:30:45, ::1 kept")]
    [InlineData("mail.contoso.example in System.Net.Dns, Setup.EXE step=tunnel.adapter", "[address] in System.Net.Dns, Setup.EXE step=tunnel.adapter")]
    [InlineData("system.contoso.example", "[address]")]
    public void SupportTextRedactorMasksAddressesAndKeepsDiagnostics(string? input, string expected)
    {
        Assert.Equal(expected, SupportTextRedactor.Redact(input));
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("import vless://b831381d-6324-4d53-ad4f-8cda48b30811@edge.example:443?type=ws#x ok", "import [link] ok")]
    [InlineData("user B831381D-6324-4D53-AD4F-8CDA48B30811 rejected", "user [secret] rejected")]
    [InlineData("{\"password\": \"p a s\", \"port\": 443}", "{\"password\": \"[secret]\", \"port\": 443}")]
    [InlineData("auth_token=abc123&x=1 psk: k1", "auth_token=[secret]&x=1 psk: [secret]")]
    [InlineData("GET https://user:pw@sub.example/list", "GET https://[secret]@sub.example/list")]
    [InlineData("dial tcp 203.0.113.7:443: i/o timeout", "dial tcp 203.0.113.7:443: i/o timeout")]
    public void SecretScrubberRemovesCredentialsAndKeepsAddresses(string? input, string? expected)
    {
        Assert.Equal(expected, SecretScrubber.Scrub(input));
    }
}
