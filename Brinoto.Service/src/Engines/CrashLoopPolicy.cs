using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Brinoto.Service.Engines
{
    /// <summary>
    /// What the supervisor does about a provider exit it was not asked for.
    /// </summary>
    public enum CrashResponse
    {
        /// <summary>Start the provider again after the returned delay.</summary>
        Restart,

        /// <summary>A provider that keeps dying is failed rather than busy-looped.</summary>
        GiveUp
    }

    /// <summary>
    /// Decides when a provider that keeps exiting stops being restarted.
    /// </summary>
    /// <remarks>
    /// The limit counts crashes inside a rolling window rather than since start-up, so
    /// a provider that ran for a day and then died still gets a restart while one that
    /// is crash-looping every few seconds is abandoned. The delay grows geometrically,
    /// so the tight loop never happens even inside the allowance, and a run that lasted
    /// longer than the healthy threshold clears the count.
    /// </remarks>
    public sealed class CrashLoopPolicy
    {
        /// <summary>Restarts allowed inside one window before the provider is failed.</summary>
        public const int DefaultMaximumRestarts = 5;

        public static readonly TimeSpan DefaultWindow = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan DefaultInitialDelay = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan DefaultMaximumDelay = TimeSpan.FromSeconds(16);

        /// <summary>A run this long before dying is not a boot loop and clears prior crashes.</summary>
        public static readonly TimeSpan DefaultHealthyRunTime = TimeSpan.FromMinutes(2);

        private readonly object _gate = new object();
        private readonly List<TimeSpan> _crashes = new List<TimeSpan>();
        private readonly int _maximumRestarts;
        private readonly TimeSpan _window;
        private readonly TimeSpan _initialDelay;
        private readonly TimeSpan _maximumDelay;
        private readonly TimeSpan _healthyRunTime;
        private readonly Func<TimeSpan> _time;
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public CrashLoopPolicy()
            : this(
                DefaultMaximumRestarts,
                DefaultWindow,
                DefaultInitialDelay,
                DefaultMaximumDelay,
                DefaultHealthyRunTime,
                null)
        {
        }

        /// <summary>Test seam: the injected clock replaces elapsed monotonic time.</summary>
        public CrashLoopPolicy(
            int maximumRestarts,
            TimeSpan window,
            TimeSpan initialDelay,
            TimeSpan maximumDelay,
            TimeSpan healthyRunTime,
            Func<TimeSpan> timeSource)
        {
            if (maximumRestarts < 0) throw new ArgumentOutOfRangeException("maximumRestarts");
            // A zero or negative window would forget every crash at once, so it is refused; zero
            // restarts is allowed and gives up on the first crash.
            if (window <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("window");
            _maximumRestarts = maximumRestarts;
            _window = window;
            _initialDelay = initialDelay;
            _maximumDelay = maximumDelay;
            _healthyRunTime = healthyRunTime;
            // Without an injected source, time is elapsed monotonic time since this policy was
            // built, so system clock changes do not affect the window.
            _time = timeSource ?? delegate { return _clock.Elapsed; };
        }

        /// <summary>Crashes currently counted against the window.</summary>
        public int RecentCrashCount
        {
            get
            {
                lock (_gate)
                {
                    Forget(_time());
                    return _crashes.Count;
                }
            }
        }

        /// <summary>
        /// Records a provider exit and says what to do about it.
        /// </summary>
        /// <param name="ranFor">How long the provider lasted; a long run clears old crashes.</param>
        /// <param name="delay">The back-off to wait before restarting; zero when giving up.</param>
        public CrashResponse RecordCrash(TimeSpan ranFor, out TimeSpan delay)
        {
            lock (_gate)
            {
                TimeSpan now = _time();
                // The clear happens before the new crash is added, so a long run followed by a
                // crash starts a fresh count of one with the initial delay.
                if (ranFor >= _healthyRunTime)
                {
                    // The provider was healthy for a while; this is not a boot loop.
                    _crashes.Clear();
                }
                Forget(now);
                _crashes.Add(now);

                // With the default of five, crashes one to five restart and the sixth inside ten
                // minutes gives up.
                if (_crashes.Count > _maximumRestarts)
                {
                    delay = TimeSpan.Zero;
                    return CrashResponse.GiveUp;
                }
                // The delay is based on how many crashes are in the window: 1 s, 2 s, 4 s, 8 s,
                // then 16 s.
                delay = ComputeDelay(_crashes.Count);
                return CrashResponse.Restart;
            }
        }

        /// <summary>Forgets every crash, for the start of a deliberate new session.</summary>
        public void Reset()
        {
            lock (_gate)
            {
                _crashes.Clear();
            }
        }

        /// <summary>The back-off before the Nth restart, capped so it never grows unbounded.</summary>
        public TimeSpan ComputeDelay(int attempt)
        {
            if (attempt <= 1)
            {
                return _initialDelay;
            }
            // Attempt 5 gives 1000 × 2^4 = 16000 ms, which reaches the 16 s cap; any later attempt
            // returns the cap as well.
            double milliseconds = _initialDelay.TotalMilliseconds * Math.Pow(2, attempt - 1);
            if (milliseconds >= _maximumDelay.TotalMilliseconds)
            {
                return _maximumDelay;
            }
            return TimeSpan.FromMilliseconds(milliseconds);
        }

        private void Forget(TimeSpan now)
        {
            for (int i = _crashes.Count - 1; i >= 0; i--)
            {
                // A crash exactly one window old is kept; only strictly older crashes are dropped.
                if (now - _crashes[i] > _window)
                {
                    _crashes.RemoveAt(i);
                }
            }
        }
    }
}
