using System;
using Brinoto.Core.Connection;
using Brinoto.Core.Subscriptions;
using Xunit;

namespace Brinoto.Tests.Core.Subscriptions;

public class SubscriptionTests
{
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
