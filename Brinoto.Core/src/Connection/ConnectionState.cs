using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Brinoto.Core.Errors;

namespace Brinoto.Core.Connection
{
    /// <summary>One step of an attempt, with how long it took.</summary>
    public sealed class StageTiming
    {
        /// <summary>
        /// Internal so that only AttemptMetrics creates timings, from the monotonic clock.
        /// </summary>
        internal StageTiming(ConnectionPhase phase, TimeSpan duration)
        {
            Phase = phase;
            Duration = duration;
        }

        /// <summary>Which phase the time was spent in.</summary>
        public ConnectionPhase Phase { get; private set; }

        /// <summary>How long was spent there.</summary>
        public TimeSpan Duration { get; private set; }
    }

    /// <summary>Timing for one attempt, measured on the monotonic clock.</summary>
    /// <remarks>
    /// Attempts end in the service's own code and the UI reads much later, so the times are gathered as the attempt
    /// goes rather than reconstructed afterwards. Monotonic time, because the diagnostics are the
    /// one audience exercised against a machine whose clock has just been changed.
    /// </remarks>
    public sealed class AttemptMetrics
    {
        [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed",
            Justification = "Shared with the transaction that owns it.")]
        private readonly IMonotonicClock _clock;

        private readonly object _gate = new object();
        private readonly List<StageTiming> _stages = new List<StageTiming>();

        private TimeSpan _attemptStarted;
        private TimeSpan _stageStarted;
        private ConnectionPhase _stage = ConnectionPhase.Disconnected;
        private bool _running;

        /// <summary>Creates metrics driven by the given clock.</summary>
        public AttemptMetrics(IMonotonicClock clock)
        {
            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }

            _clock = clock;
        }

        /// <summary>Total time from start to finish.</summary>
        public TimeSpan Total { get; private set; }

        /// <summary>The stages, in the order they were entered.</summary>
        public IList<StageTiming> Stages
        {
            get
            {
                lock (_gate)
                {
                    return new List<StageTiming>(_stages);
                }
            }
        }

        /// <summary>Starts timing an attempt.</summary>
        public void Begin()
        {
            lock (_gate)
            {
                // Begin resets every stage, so a metrics object reused for a second attempt holds
                // only that attempt's timings.
                _attemptStarted = _clock.Elapsed;
                _stageStarted = _attemptStarted;
                _stages.Clear();
                // Disconnected is used as the "no stage open yet" marker, so Disconnected itself
                // is never recorded as a timed stage.
                _stage = ConnectionPhase.Disconnected;
                _running = true;
            }
        }

        /// <summary>Records entry into a stage, closing the previous one.</summary>
        public void EnterStage(ConnectionPhase phase)
        {
            lock (_gate)
            {
                // Stage entries before Begin or after Complete are ignored rather than recorded.
                if (!_running)
                {
                    return;
                }

                // Re-entering the phase already open is a no-op, so its time continues in one
                // entry instead of being split in two.
                if (_stage != ConnectionPhase.Disconnected && _stage != phase)
                {
                    _stages.Add(new StageTiming(_stage, _clock.Elapsed - _stageStarted));
                }

                if (_stage != phase)
                {
                    _stage = phase;
                    _stageStarted = _clock.Elapsed;
                }
            }
        }

        /// <summary>Closes the open stage and the attempt.</summary>
        public void Complete()
        {
            lock (_gate)
            {
                if (!_running)
                {
                    return;
                }

                // The last open stage is closed here; without this its time would be missing from
                // the stages while still counted in Total.
                if (_stage != ConnectionPhase.Disconnected)
                {
                    _stages.Add(new StageTiming(_stage, _clock.Elapsed - _stageStarted));
                }

                // For example Begin at 10,000 ms and Complete at 12,350 ms gives a Total of 2,350
                // ms, whatever the wall clock did in between.
                Total = _clock.Elapsed - _attemptStarted;
                _running = false;
            }
        }

        /// <summary>How long an attempt spent in a phase, summed over re-entries.</summary>
        public TimeSpan DurationOf(ConnectionPhase phase)
        {
            // A phase entered twice, for example Preparing again after Reconnecting, shows up as
            // two entries that are summed here.
            lock (_gate)
            {
                TimeSpan total = TimeSpan.Zero;
                for (int i = 0; i < _stages.Count; i++)
                {
                    if (_stages[i].Phase == phase)
                    {
                        total += _stages[i].Duration;
                    }
                }

                return total;
            }
        }

        /// <summary>A single line, for the UI.</summary>
        public string Summarise()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("total=");
            // Total is read outside the lock, so a summary made during Complete may pair an older
            // total with newer stages.
            builder.Append(Total.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture));
            builder.Append("ms");

            // Stages returns a copy made under the lock, so the loop does not run against the live
            // list.
            foreach (StageTiming stage in Stages)
            {
                builder.Append(' ');
                builder.Append(stage.Phase);
                builder.Append('=');
                builder.Append(stage.Duration.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }
    }

    /// <summary>Cumulative counters for the service's own operations.</summary>
    public sealed class ServiceMetrics
    {
        private readonly object _gate = new object();

        /// <summary>Creates zeroed counters.</summary>
        public ServiceMetrics()
        {
        }

        /// <summary>Operations started.</summary>
        public int Attempts { get; private set; }

        /// <summary>Operations that connected.</summary>
        public int Successes { get; private set; }

        /// <summary>Operations that did not.</summary>
        public int Failures { get; private set; }

        /// <summary>Recoveries completed.</summary>
        public int Recoveries { get; private set; }

        /// <summary>Automatic reconnects attempted.</summary>
        public int Reconnects { get; private set; }

        /// <summary>How long the most recent successful attempt took.</summary>
        public TimeSpan LastAttemptDuration { get; private set; }

        /// <summary>How long the most recent recovery took.</summary>
        public TimeSpan LastRecoveryDuration { get; private set; }

        /// <summary>Records an attempt beginning.</summary>
        public void RecordAttempt()
        {
            lock (_gate)
            {
                Attempts++;
            }
        }

        /// <summary>Records an attempt's outcome, and its duration when it succeeded.</summary>
        public void RecordOutcome(bool succeeded, TimeSpan duration)
        {
            lock (_gate)
            {
                // Only a success updates LastAttemptDuration; a failure's duration is ignored.
                if (succeeded)
                {
                    Successes++;
                    LastAttemptDuration = duration;
                }
                else
                {
                    Failures++;
                }
            }
        }

        /// <summary>Records an automatic reconnect.</summary>
        public void RecordReconnect()
        {
            lock (_gate)
            {
                Reconnects++;
            }
        }

        /// <summary>Records a recovery.</summary>
        public void RecordRecovery(TimeSpan duration)
        {
            lock (_gate)
            {
                Recoveries++;
                LastRecoveryDuration = duration;
            }
        }
    }
}
