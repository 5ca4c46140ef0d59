using System;
using System.Text;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Core.Subscriptions;
using Xunit;

namespace Brinoto.Tests.Core.Subscriptions;

public class SubscriptionTests
{
    [Fact]
    public void AddressesInsideABodyAreSkippedAndNotNumbered()
    {
        string body = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            "vless://id@v.example.com:443#One\r\n"
            + "https://another-subscription.example.com/x\r\n"
            + "trojan://pw@t.example.com:99999#Broken\r\n"));

        SubscriptionDecodeResult result = SubscriptionDecoder.CreateDefault().Decode(body, "sub");

        Assert.Equal("sub-1", Assert.Single(result.Profiles).Id);
        Assert.Equal(2, Assert.Single(result.RejectedLines).LineNumber);
    }

    [Theory]
    [InlineData("sub.example.com/token", ErrorCode.SubscriptionInvalid)]
    [InlineData("https://[::ffff:127.0.0.1]/token", ErrorCode.SubscriptionUnsafeDestination)]
    public void SubscriptionAddressIsCheckedBeforeAnyFetch(string url, ErrorCode expected)
    {
        Assert.Equal(expected, SubscriptionUrlValidator.Validate(url, out Uri uri).Code);
        Assert.Null(uri);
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
