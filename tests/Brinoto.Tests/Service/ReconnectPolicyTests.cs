/*
 * Exercises the reconnect pieces: ReconnectCoordinator, which answers each reported failure with a
 * verdict and counts retries against its budget; ReconnectPolicy.Decide, which picks the decision
 * and backoff delay without charging anything; and ReconnectBudget, which counts attempts inside a
 * sliding window and can be put into a cooldown. Clocks are stepped by hand so windows and
 * cooldowns are crossed exactly.
 */
using System;
using System.Collections.Generic;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Diagnostics.Logging;
using Brinoto.Service.Connection;
using Xunit;

namespace Brinoto.Tests.Service;

public sealed class ReconnectPolicyTests
{
    private static Logger Log()
    {
        return new Logger("test", new List<ILogSink>());
    }

    [Fact]
    public void DroppedConnectionIsRetriedUntilTheBudgetIsSpentThenAgainAfterTheCooldown()
    {
        SteppedClock clock = new SteppedClock();
        ReconnectPolicy policy = ReconnectPolicy.CreateForTests();
        // The last argument fixes the jitter sample at 0.5, the middle of the spread, so delays
        // come out unjittered.
        using (ReconnectCoordinator coordinator = new ReconnectCoordinator(policy, clock, () => true, Log(), () => 0.5))
        {
            // Each failure within the budget is a retry numbered from one.
            for (int attempt = 1; attempt <= policy.MaximumAttempts; attempt++)
            {
                ReconnectVerdict retry = coordinator.Consider(ErrorCode.ServerUnreachable);
                Assert.Equal(ReconnectDecision.Retry, retry.Decision);
                Assert.Equal(attempt, retry.Attempt);
                Assert.True(coordinator.Active);
            }

            // One failure past MaximumAttempts stops with StopBudgetExhausted and marks the
            // coordinator exhausted.
            ReconnectVerdict spent = coordinator.Consider(ErrorCode.ServerUnreachable);
            Assert.Equal(ReconnectDecision.StopBudgetExhausted, spent.Decision);
            Assert.True(coordinator.Exhausted);
            Assert.False(coordinator.Active);

            // One second short of the cooldown the coordinator still refuses.
            clock.Advance(policy.Cooldown - TimeSpan.FromSeconds(1));
            Assert.Equal(ReconnectDecision.StopBudgetExhausted, coordinator.Consider(ErrorCode.ServerUnreachable).Decision);

            // This advance puts the clock twice the cooldown past exhaustion, and counting starts
            // again at attempt one.
            clock.Advance(policy.Cooldown + TimeSpan.FromSeconds(1));
            ReconnectVerdict fresh = coordinator.Consider(ErrorCode.ServerUnreachable);
            Assert.Equal(ReconnectDecision.Retry, fresh.Decision);
            Assert.Equal(1, fresh.Attempt);

            // A cancel wins over a budget that still has room.
            coordinator.Cancel();
            Assert.Equal(ReconnectDecision.StopCancelled, coordinator.Consider(ErrorCode.ServerUnreachable).Decision);
            Assert.False(coordinator.Active);
        }
    }

    [Theory]
    [InlineData(ErrorCode.ServerUnreachable, false, true, ReconnectDecision.UserActionRequired)]
    [InlineData(ErrorCode.UnderlayUnavailable, true, false, ReconnectDecision.WaitForNetwork)]
    public void ConnectionThatNeverCameUpIsLeftToThePersonAndALostNetworkIsWaitedFor(ErrorCode failure, bool established, bool network, ReconnectDecision expected)
    {
        ReconnectPolicy policy = ReconnectPolicy.CreateForTests();
        ReconnectBudget budget = new ReconnectBudget(new ManualClock());

        // The theory's network and established values go in as the third and sixth arguments; a
        // connection that was never established is left to the person, and a lost network is
        // waited on for MaximumDelay.
        ReconnectVerdict verdict = policy.Decide(failure, budget, network, false, 0.5, established);

        Assert.Equal(expected, verdict.Decision);
        Assert.Equal(policy.MaximumAttempts, verdict.Limit);
        // Deciding never charges the budget; only acting on a retry does.
        Assert.Equal(0, budget.AttemptsWithin(policy.BudgetWindow));
        Assert.Equal(expected == ReconnectDecision.WaitForNetwork ? policy.MaximumDelay : TimeSpan.Zero, verdict.Delay);
    }

    [Fact]
    public void BackoffDoublesPerSpentAttemptUpToTheCapAndJitterSpreadsItByAFifth()
    {
        ReconnectPolicy policy = new ReconnectPolicy
        {
            MaximumAttempts = 10,
            InitialDelay = TimeSpan.FromSeconds(1),
            MaximumDelay = TimeSpan.FromSeconds(5),
        };
        SteppedClock clock = new SteppedClock();
        ReconnectBudget budget = new ReconnectBudget(clock);
        List<double> seconds = new List<double>();
        // With neutral jitter the delay doubles per recorded attempt from one second and is capped
        // at five: 1, 2, 4, then 8 and 16 cut to 5.
        for (int spent = 0; spent < 5; spent++)
        {
            seconds.Add(policy.Decide(ErrorCode.ConnectionReset, budget, true, false, 0.5, true).Delay.TotalSeconds);
            budget.RecordAttempt(policy.BudgetWindow);
        }

        Assert.Equal(new double[] { 1, 2, 4, 5, 5 }, seconds);
        // Past the cap, jitter 0.0 and 1.0 move 5 s by a fifth either way, to 4 s and 6 s,
        // compared to three decimal places.
        Assert.Equal(4.0, policy.Decide(ErrorCode.ConnectionReset, budget, true, false, 0.0, true).Delay.TotalSeconds, 3);
        Assert.Equal(6.0, policy.Decide(ErrorCode.ConnectionReset, budget, true, false, 1.0, true).Delay.TotalSeconds, 3);
    }

    [Fact]
    public void AttemptsOlderThanTheWindowStopCountingAndResetClearsACooldown()
    {
        SteppedClock clock = new SteppedClock();
        ReconnectBudget budget = new ReconnectBudget(clock);
        TimeSpan window = TimeSpan.FromSeconds(30);

        // Attempts at 0 s and 20 s both fall inside a 30 s window.
        budget.RecordAttempt(window);
        clock.Advance(TimeSpan.FromSeconds(20));
        budget.RecordAttempt(window);
        Assert.Equal(2, budget.AttemptsWithin(window));

        // The first attempt is exactly one window old and still counts; a moment later it does not.
        clock.Advance(TimeSpan.FromSeconds(10));
        Assert.Equal(2, budget.AttemptsWithin(window));
        clock.Advance(TimeSpan.FromMilliseconds(1));
        Assert.Equal(1, budget.AttemptsWithin(window));

        // A cooldown hides the remaining attempt from the count, and Reset ends the cooldown.
        budget.BeginCooldown(TimeSpan.FromMinutes(5));
        Assert.True(budget.IsCoolingDown);
        Assert.Equal(0, budget.AttemptsWithin(window));
        budget.Reset();
        Assert.False(budget.IsCoolingDown);
    }
}
