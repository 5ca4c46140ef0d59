using System;
using System.Diagnostics;
using Brinoto.Contracts.Transport;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Bounds how fast a connection may drive the service, with a stricter limit
    /// on the requests that fan out into network probes or provider restarts.
    /// </summary>
    /// <remarks>
    /// The overall ceiling stops a client spinning the request loop; the expensive
    /// ceiling stops it turning that loop into outbound traffic or repeated engine
    /// churn. Reading a stored list is never throttled into uselessness. The clock
    /// is monotonic, so moving the system time cannot reopen the window.
    /// </remarks>
    public sealed class RequestRateLimiter
    {
        private readonly object _gate = new object();
        private readonly int _maximumPerSecond;
        private readonly TimeSpan _expensiveInterval;
        private readonly Func<TimeSpan> _clock;

        private TimeSpan _windowStart;
        private int _windowCount;
        private TimeSpan _lastExpensive;
        private bool _hasExpensive;

        public RequestRateLimiter()
            : this(IpcLimits.MaximumRequestsPerSecond, IpcLimits.ExpensiveRequestInterval, null)
        {
        }

        /// <summary>Test seam only; production always uses the stopwatch clock.</summary>
        public RequestRateLimiter(int maximumPerSecond, TimeSpan expensiveInterval, Func<TimeSpan> clock)
        {
            // Zero would refuse every request forever, so it is rejected at construction.
            if (maximumPerSecond <= 0) throw new ArgumentOutOfRangeException("maximumPerSecond");
            _maximumPerSecond = maximumPerSecond;
            _expensiveInterval = expensiveInterval;
            Stopwatch stopwatch = Stopwatch.StartNew();
            // The stopwatch is captured by the delegate, so time counts from construction of this
            // limiter.
            _clock = clock ?? delegate { return stopwatch.Elapsed; };
            _windowStart = _clock();
        }

        /// <summary>Returns whether a request of this weight may run now.</summary>
        public bool TryAcquire(bool expensive)
        {
            lock (_gate)
            {
                TimeSpan now = _clock();
                // A fixed window, not a sliding one: up to 50 at the end of one second and 50 at
                // the start of the next can pass within a few milliseconds.
                if (now - _windowStart >= TimeSpan.FromSeconds(1))
                {
                    _windowStart = now;
                    _windowCount = 0;
                }
                // The overall ceiling is checked first, so a refused request never spends the
                // expensive allowance.
                if (_windowCount >= _maximumPerSecond)
                {
                    return false;
                }
                if (expensive)
                {
                    // The first expensive request always passes because there is no earlier one to
                    // measure from.
                    if (_hasExpensive && now - _lastExpensive < _expensiveInterval)
                    {
                        return false;
                    }
                    // Only requests that pass record their time, so a refused expensive request
                    // does not push the next allowed moment further out.
                    _lastExpensive = now;
                    _hasExpensive = true;
                }
                _windowCount++;
                return true;
            }
        }
    }
}
