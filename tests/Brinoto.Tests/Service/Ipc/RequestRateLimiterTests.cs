/*
 * Checks the IPC request limiter against a clock the test controls, using the real limits and the
 * harness dispatcher's choice of which methods are expensive.
 */
using System;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Service.Ipc;
using Xunit;

namespace Brinoto.Tests.Service.Ipc;

public sealed class RequestRateLimiterTests
{
    [Fact]
    public void AnExpensiveMethodIsThrottledWithinTheIntervalWhileACheapOneIsNot()
    {
        // The limits IpcConnection's limiter uses, and the weights of the dispatcher ServiceHost composes.
        using var ipc = new IpcHarness();
        TimeSpan now = TimeSpan.Zero;
        var limiter = new RequestRateLimiter(IpcLimits.MaximumRequestsPerSecond, IpcLimits.ExpensiveRequestInterval, () => now);
        bool Admit(string method) => limiter.TryAcquire(ipc.Dispatcher.IsExpensive(method));

        Assert.True(Admit(IpcMethods.ProfilesMeasure));
        Assert.False(Admit(IpcMethods.ProfilesMeasure));
        // DiagnosticsSnapshot is refused right after ProfilesMeasure, so it is also expensive and
        // shares the one interval, while the cheap ProfilesList still passes.
        Assert.False(Admit(IpcMethods.DiagnosticsSnapshot));
        Assert.True(Admit(IpcMethods.ProfilesList));

        // Advancing by exactly one interval admits an expensive call again, so the boundary counts
        // as elapsed.
        now += IpcLimits.ExpensiveRequestInterval;
        Assert.True(Admit(IpcMethods.ProfilesMeasure));
    }
}
