using System;
using System.Diagnostics;

namespace Brinoto.Core.Connection
{
    /// <summary>A clock that only moves forward, for measuring durations.</summary>
    public interface IMonotonicClock
    {
        /// <summary>The time elapsed since the clock's own starting point.</summary>
        TimeSpan Elapsed { get; }
    }

    /// <summary>The process-wide monotonic clock, based on a <see cref="Stopwatch"/>.</summary>
    public sealed class MonotonicClock : IMonotonicClock
    {
        /// <summary>The one shared instance.</summary>
        public static readonly MonotonicClock Instance = new MonotonicClock();

        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        private MonotonicClock() { }

        /// <inheritdoc/>
        public TimeSpan Elapsed => _stopwatch.Elapsed;
    }

    /// <summary>A clock that stands still, for tests that measure no time.</summary>
    public sealed class ManualClock : IMonotonicClock
    {
        /// <inheritdoc/>
        public TimeSpan Elapsed => TimeSpan.Zero;
    }
}
