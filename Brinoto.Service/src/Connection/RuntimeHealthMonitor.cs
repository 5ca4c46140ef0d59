using System;
using System.Threading;
using Brinoto.Core.Connection;
using Brinoto.Diagnostics.Logging;

namespace Brinoto.Service.Connection
{
    public sealed class HealthEventArgs : EventArgs
    {
        public HealthEventArgs(HealthTrigger trigger, ConnectionFacts facts)
        {
            Trigger = trigger;
            Facts = facts;
        }

        public HealthTrigger Trigger { get; private set; }

        /// <summary>
        /// The reading that produced the result. A tick whose reading could not be taken is
        /// logged and never reported, so subscribers can rely on this being present.
        /// </summary>
        public ConnectionFacts Facts { get; private set; }
    }

    /// <summary>
    /// Watches a connection that has already been established by reading the system it
    /// depends on and reporting what it finds.
    ///
    /// This observes and reports and does nothing else; deciding to do something about a
    /// finding belongs to the connection coordinator.
    /// </summary>
    public sealed class RuntimeHealthMonitor : IDisposable
    {
        /// <summary>
        /// How many consecutive connectivity failures are required before the monitor
        /// reports one at all. The security-critical checks are never subject to this.
        /// </summary>
        public const int ConnectivityFailureThreshold = 3;

        /// <summary>
        /// Called from the timer thread, so it may run alongside a call to CheckNow.
        /// </summary>
        private readonly Func<ConnectionFacts> _read;
        private readonly ConnectionTimeouts _timeouts;
        private readonly Logger _log;

        private Timer _timer;
        private int _consecutiveConnectivityFailures;
        private bool _running;
        private bool _disposed;
        private readonly object _gate = new object();

        /// <param name="read">Produces a fresh reading. Supplied rather than called
        /// directly so the monitor can be exercised without a machine to read.</param>
        public RuntimeHealthMonitor(Func<ConnectionFacts> read, ConnectionTimeouts timeouts, Logger log)
        {
            if (read == null) throw new ArgumentNullException("read");
            if (log == null) throw new ArgumentNullException("log");

            _read = read;
            // A null timeouts falls back to defaults rather than failing construction.
            _timeouts = timeouts ?? new ConnectionTimeouts();
            _log = log.ForCategory("health");
        }

        /// <summary>
        /// Raised after each reading, on the timer's thread or, for CheckNow, on the caller's.
        /// The trigger says whether the pass was periodic or found something that failed.
        /// </summary>
        /// <remarks>
        /// An exception from a subscriber is logged and swallowed so it does not end the checking.
        /// </remarks>
        public event EventHandler<HealthEventArgs> Unhealthy;

        /// <summary>
        /// Failures recorded since the last clean pass.
        /// </summary>
        public int ConsecutiveConnectivityFailures
        {
            // Read without the lock, since the tick updates it with Interlocked and Volatile
            // writes outside the lock.
            get { return Volatile.Read(ref _consecutiveConnectivityFailures); }
        }

        /// <summary>
        /// Begins periodic checking.
        /// </summary>
        public void Start()
        {
            lock (_gate)
            {
                if (_disposed || _running) return;

                // Each run starts with a clean streak so failures from before a Stop never count
                // toward the threshold.
                _consecutiveConnectivityFailures = 0;
                // The first check comes one interval after starting, not immediately.
                _timer = new Timer(OnTick, null, _timeouts.HealthCheckInterval, _timeouts.HealthCheckInterval);
                _running = true;
            }
        }

        /// <summary>
        /// Stops checking and waits for nothing: a pass already reading the system is
        /// allowed to finish.
        /// </summary>
        public void Stop()
        {
            Timer toStop;

            lock (_gate)
            {
                if (!_running) return;

                toStop = _timer;
                _timer = null;
                _running = false;
                // Cleared under the lock, but a tick already running may still increment it
                // afterwards.
                _consecutiveConnectivityFailures = 0;
            }

            // Disposed outside the lock; a callback may still be executing after Stop returns.
            if (toStop != null) toStop.Dispose();
        }

        /// <summary>
        /// Runs one check now, in addition to the schedule.
        /// </summary>
        public void CheckNow()
        {
            // Runs on the caller's thread even when stopped or disposed, so subscribers may be
            // called from two threads at once.
            OnTick(null);
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                // The flag is set before Stop so Start cannot restart the timer in between.
                _disposed = true;
            }

            Stop();

            // Cleared after Stop, but a tick already past its read of the handler may still raise
            // once.
            Unhealthy = null;
        }

        private void OnTick(object state)
        {
            ConnectionFacts facts;
            try
            {
                facts = _read();
            }
            catch (Exception ex)
            {
                // Not a finding about the connection and not reported as one: an
                // unreadable reading says nothing about what the connection is doing.
                _log.Warning("A health reading could not be taken", new LogField("detail", ex.Message));
                return;
            }

            // A null reading is dropped silently, which keeps Facts non-null for subscribers.
            if (facts == null) return;

            // Checked before connectivity, so a lost fact is reported at once whatever the streak
            // is.
            if (ConnectedInvariant.IsSecurityCritical(facts))
            {
                // A missing fact resets the streak: the threshold exists to ride out
                // transient connectivity failures, not to delay reporting a lost fact.
                Volatile.Write(ref _consecutiveConnectivityFailures, 0);

                _log.Warning("A connection lost something the connected invariant depends on",
                    new LogField("engine", facts.Engine),
                    new LogField("tunnel", facts.Tunnel),
                    new LogField("routes", facts.Routes),
                    new LogField("ipv6", facts.Ipv6));

                Raise(HealthTrigger.Critical, facts);
                return;
            }

            if (facts.Verification == SubsystemState.Failed
                || facts.Verification == SubsystemState.Impaired)
            {
                int consecutive = Interlocked.Increment(ref _consecutiveConnectivityFailures);

                // With the threshold at 3, the first and second failures are only logged; the
                // third and every later one in the streak are reported.
                if (consecutive < ConnectivityFailureThreshold)
                {
                    // Not reported: a single failed probe is exactly the transient that the
                    // threshold exists to absorb.
                    _log.Information("A connectivity check did not pass; waiting before acting",
                        new LogField("consecutive", consecutive),
                        new LogField("threshold", ConnectivityFailureThreshold));
                    return;
                }

                _log.Warning("Connectivity has failed enough times in a row to act on",
                    new LogField("consecutive", consecutive));

                Raise(HealthTrigger.Critical, facts);
                return;
            }

            // Only a clean pass resets the streak; failures separated by unreadable ticks still
            // count as consecutive.
            Volatile.Write(ref _consecutiveConnectivityFailures, 0);
            Raise(HealthTrigger.Periodic, facts);
        }

        private void Raise(HealthTrigger trigger, ConnectionFacts facts)
        {
            // Copied to a local so that a concurrent unsubscribe or Dispose cannot null it between
            // the check and the call.
            EventHandler<HealthEventArgs> handler = Unhealthy;
            if (handler == null) return;

            try
            {
                handler(this, new HealthEventArgs(trigger, facts));
            }
            catch (Exception ex)
            {
                _log.Error("A health subscriber threw", new LogField("detail", ex.Message));
            }
        }
    }
}
