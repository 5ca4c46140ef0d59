using System;
using System.Collections.Generic;
using Brinoto.Service.Engines;
using Xunit;

namespace Brinoto.Tests.Service;

public sealed class CrashLoopPolicyTests
{
    private TimeSpan _now;

    private CrashLoopPolicy Policy()
    {
        // As the tests show: five restarts, delays from 1 s doubling up to 16 s, a ten-minute
        // window, and a three-minute run counted as healthy.
        return new CrashLoopPolicy(5, TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(16),
            TimeSpan.FromMinutes(2), () => _now);
    }

    [Fact]
    public void EngineThatKeepsDyingIsRestartedWithGrowingDelaysThenGivenUp()
    {
        CrashLoopPolicy policy = Policy();
        List<double> delays = new List<double>();
        for (int crash = 0; crash < 5; crash++)
        {
            Assert.Equal(CrashResponse.Restart, policy.RecordCrash(TimeSpan.FromSeconds(3), out TimeSpan delay));
            delays.Add(delay.TotalSeconds);
            // Five seconds between crashes keeps all of them inside the ten-minute window.
            _now += TimeSpan.FromSeconds(5);
        }

        Assert.Equal(new double[] { 1, 2, 4, 8, 16 }, delays);
        // The sixth crash inside the window gives up, and the delay is zero.
        Assert.Equal(CrashResponse.GiveUp, policy.RecordCrash(TimeSpan.FromSeconds(3), out TimeSpan none));
        Assert.Equal(TimeSpan.Zero, none);
        // A count far past the cap stays clamped at 16 s.
        Assert.Equal(TimeSpan.FromSeconds(16), policy.ComputeDelay(9));
    }

    [Fact]
    public void HealthyRunOrAnAgedWindowStartsTheCountAfresh()
    {
        CrashLoopPolicy policy = Policy();
        for (int crash = 0; crash < 5; crash++)
        {
            policy.RecordCrash(TimeSpan.FromSeconds(1), out _);
        }

        // A run past the healthy threshold is not a boot loop.
        Assert.Equal(CrashResponse.Restart, policy.RecordCrash(TimeSpan.FromMinutes(3), out TimeSpan afterHealthy));
        Assert.Equal(TimeSpan.FromSeconds(1), afterHealthy);
        Assert.Equal(1, policy.RecentCrashCount);

        // A crash exactly one window old still counts; one a moment older does not.
        _now += TimeSpan.FromMinutes(10);
        Assert.Equal(1, policy.RecentCrashCount);
        _now += TimeSpan.FromMilliseconds(1);
        Assert.Equal(0, policy.RecentCrashCount);

        policy.RecordCrash(TimeSpan.FromSeconds(1), out _);
        policy.Reset();
        Assert.Equal(0, policy.RecentCrashCount);
    }
}
