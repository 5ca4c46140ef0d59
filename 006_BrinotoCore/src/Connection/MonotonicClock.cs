using System;
using System.Diagnostics;
using System.Threading;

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

    /// <summary>A clock that moves only when told to.</summary>
    public sealed class ManualClock : IMonotonicClock
    {
        private long _ticks;

        /// <inheritdoc/>
        public TimeSpan Elapsed => TimeSpan.FromTicks(Interlocked.Read(ref _ticks));

        /// <summary>Moves the clock forward.</summary>
        public void Advance(TimeSpan by)
        {
            if (by < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("by", "A monotonic clock cannot move backwards.");
            }

            Interlocked.Add(ref _ticks, by.Ticks);
        }
    }
}
