using System;
using Brinoto.Core.Connection;

namespace Brinoto.Tests.Service;

/// <summary>A monotonic clock the test moves forward by hand.</summary>
internal sealed class SteppedClock : IMonotonicClock
{
    public TimeSpan Elapsed { get; private set; }

    public void Advance(TimeSpan by)
    {
        Elapsed += by;
    }
}
