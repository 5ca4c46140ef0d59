using System;
using System.Linq;
using System.Text;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Core.Secrets;
using Brinoto.Core.Subscriptions;
using Xunit;

namespace Brinoto.Tests.Core.Subscriptions;

public class SubscriptionTests
{
    [Fact]
    public void Base64BodyDecodesToProfilesAndRejectedLines()
    {
        string body = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            "vless://id@v.example.com:443#One\r\n"
            + "trojan://pw@t.example.com:99999#Broken\r\n"
            + "https://another-subscription.example.com/x\r\n"
            + "ss://YWVzLTI1Ni1nY206c2VjcmV0@ss.example.com:8388#Three\r\n"));

        SubscriptionDecodeResult result = SubscriptionDecoder.CreateDefault().Decode(body, "sub");

        Assert.True(result.Succeeded);
        Assert.Equal(new[] { "sub-1/One", "sub-3/Three" }, result.Profiles.Select(p => p.Id + "/" + p.DisplayName));
        RejectedLine rejected = Assert.Single(result.RejectedLines);
        Assert.Equal(2, rejected.LineNumber);
        Assert.Equal(ErrorCode.InvalidPort, rejected.Code);
    }

    [Theory]
    [InlineData("")]
    [InlineData("<html>maintenance</html>")]
    [InlineData("trojan://pw@t.example.com:0")]
    public void BodyWithoutAnyProfileFails(string body)
    {
        SubscriptionDecodeResult result = SubscriptionDecoder.CreateDefault().Decode(body, "sub");

        Assert.False(result.Succeeded);
        Assert.Empty(result.Profiles);
        Assert.Equal(ErrorCode.SubscriptionContentInvalid, result.Error.Code);
    }

    [Theory]
    [InlineData("https://sub.example.com/api/token123?flag=1", ErrorCode.None)]
    [InlineData("http://sub.example.com/token", ErrorCode.SubscriptionNotHttps)]
    [InlineData("sub.example.com/token", ErrorCode.SubscriptionInvalid)]
    [InlineData("https://192.168.1.1/token", ErrorCode.SubscriptionUnsafeDestination)]
    [InlineData("https://[::ffff:127.0.0.1]/token", ErrorCode.SubscriptionUnsafeDestination)]
    [InlineData("https://169.254.169.254/latest", ErrorCode.SubscriptionUnsafeDestination)]
    public void SubscriptionAddressIsCheckedBeforeAnyFetch(string url, ErrorCode expected)
    {
        BrinotoError error = SubscriptionUrlValidator.Validate(url, out Uri uri);

        Assert.Equal(expected, error == null ? ErrorCode.None : error.Code);
        Assert.Equal(expected == ErrorCode.None, uri != null);
    }

    [Fact]
    public void RecordShowsOnlyAMaskedAddress()
    {
        SubscriptionRecord record = new SubscriptionRecord("s1", new Secret("https://user:pw@sub.example.com:8443/api/token123?key=abc"));

        Assert.Equal("https://sub.example.com:8443/…", record.MaskedAddress);
        Assert.DoesNotContain("token123", record.Address.ToString());
    }

    [Theory]
    [InlineData("upload=100; download=200; total=1000; expire=4102444800", SubscriptionStanding.Active)]
    [InlineData("upload=600; download=400; total=1000; expire=0", SubscriptionStanding.QuotaExhausted)]
    [InlineData("upload=1; download=2; total=0; expire=1577836800", SubscriptionStanding.Expired)]
    public void UsageHeaderGivesTheStanding(string header, SubscriptionStanding expected)
    {
        SubscriptionUsage usage = SubscriptionUsage.TryParse(header, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        Assert.Equal(expected, usage.StandingAt(new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc)));
    }
}
