using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Brinoto.Diagnostics.Logging;
using Brinoto.Diagnostics.Redaction;
using Brinoto.Platform.Processes;

namespace Brinoto.Service.Engines
{
    /// <summary>
    /// Consumes an engine's redirected output.
    ///
    /// <para>Two independent bounds are enforced:
    /// <list type="bullet">
    /// <item><description>a recent-lines window, so a fault leaves its cause available</description></item>
    /// <item><description>a per-second write rate, so an engine that emits in a tight loop cannot
    /// turn its own chatter into unbounded log growth</description></item></list>
    /// The rate limit applies to the log. The recent-lines window is bounded in memory on its own.
    /// Throttled lines are counted, and the count is exposed so that dropped output is observable
    /// rather than silent.</para>
    ///
    /// <para>Output is scrubbed before it is recorded or retained.</para>
    /// </summary>
    public sealed class EngineOutputPump
    {
        /// <summary>
        /// Lines kept in memory for inclusion in diagnostics.
        /// </summary>
        public const int RetainedLineCount = 200;

        /// <summary>
        /// Lines accepted per second before further lines are dropped and counted.
        /// </summary>
        public const int MaximumLinesPerSecond = 20;

        /// <summary>
        /// Maximum length of a single relayed line. Longer lines are truncated rather than stored
        /// whole, so a binary blast cannot become a single enormous log record.
        /// </summary>
        public const int MaximumLineLength = 2000;

        private readonly Logger _logger;
        private readonly Func<TimeSpan> _time;
        private readonly Queue<string> _recent = new Queue<string>();
        private readonly object _gate = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        private TimeSpan _windowStart;
        private int _windowCount;
        private long _droppedLines;
        private long _totalLines;
        private bool _throttleAnnounced;

        /// <summary>
        /// Creates a pump that writes scrubbed, rate-limited engine output to the given logger.
        /// </summary>
        public EngineOutputPump(Logger logger, Func<TimeSpan> timeSource = null)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            _logger = logger.ForCategory("engine.output");
            // Without a supplied source the pump uses its own monotonic stopwatch, so wall-clock
            // changes cannot reopen or stall the rate window.
            _time = timeSource ?? (() => _clock.Elapsed);
            _windowStart = _time();
        }

        /// <summary>
        /// Lines dropped by the rate limiter since the pump was created.
        /// </summary>
        public long DroppedLines
        {
            get { return Interlocked.Read(ref _droppedLines); }
        }

        /// <summary>
        /// Total lines observed, including those dropped from the log.
        /// </summary>
        public long TotalLines
        {
            get { return Interlocked.Read(ref _totalLines); }
        }

        /// <summary>
        /// The most recent retained lines, scrubbed, oldest first.
        /// </summary>
        public IList<string> RecentLines
        {
            get
            {
                lock (_gate)
                {
                    return new List<string>(_recent);
                }
            }
        }

        /// <summary>
        /// Attaches to a launched process's output.
        /// </summary>
        public void Attach(ILaunchedProcess process)
        {
            if (process == null)
            {
                throw new ArgumentNullException("process");
            }

            process.OutputReceived += OnOutput;
        }

        /// <summary>
        /// Detaches from a process.
        /// </summary>
        public void Detach(ILaunchedProcess process)
        {
            if (process == null)
            {
                return;
            }

            process.OutputReceived -= OnOutput;
        }

        /// <summary>
        /// Accepts a single line.
        /// </summary>
        internal void Accept(ProcessStream stream, string line)
        {
            // Counted before any work that can throw, so TotalLines includes lines lost to a later
            // failure as well as throttled ones.
            Interlocked.Increment(ref _totalLines);

            try
            {
                // A line of 5000 characters keeps its first 2000 plus the "...(truncated)" marker,
                // 2014 characters in all.
                var bounded = line.Length > MaximumLineLength ? line.Substring(0, MaximumLineLength) + "...(truncated)" : line;
                // Scrubbing happens before the line enters the recent window, so diagnostics built
                // from RecentLines never hold the raw text.
                var scrubbed = SecretScrubber.Scrub(bounded) ?? string.Empty;

                lock (_gate)
                {
                    // Every line is retained regardless of throttling, so the window shows the
                    // last 200 lines even when most were kept out of the log.
                    _recent.Enqueue(scrubbed);

                    while (_recent.Count > RetainedLineCount)
                    {
                        _recent.Dequeue();
                    }
                }

                // The rate check comes after retention on purpose: throttling limits only log
                // writes, not what a later fault report can show.
                if (!TryAcquireRateSlot())
                {
                    Interlocked.Increment(ref _droppedLines);
                    AnnounceThrottleOnce();
                    return;
                }

                if (stream == ProcessStream.StandardError)
                {
                    _logger.Warning("engine stderr", new LogField("line", scrubbed));
                }
                else
                {
                    _logger.Information("engine stdout", new LogField("line", scrubbed));
                }
            }
            catch (Exception)
            {
                // A logging failure must never fault the engine or the caller.
            }
        }

        private void OnOutput(object sender, ProcessOutputEventArgs e)
        {
            Accept(e.Stream, e.Line);
        }

        private bool TryAcquireRateSlot()
        {
            lock (_gate)
            {
                var now = _time();

                // A fixed window restarted at the first line after it expires: with a limit of 20,
                // the 21st line within one second of the window start is dropped.
                if (now - _windowStart >= TimeSpan.FromSeconds(1))
                {
                    _windowStart = now;
                    _windowCount = 0;
                    // Resetting the flag with the window allows one throttle warning per window
                    // that overflows.
                    _throttleAnnounced = false;
                }

                if (_windowCount >= MaximumLinesPerSecond)
                {
                    return false;
                }

                _windowCount++;
                return true;
            }
        }

        private void AnnounceThrottleOnce()
        {
            bool announce;

            lock (_gate)
            {
                // The flag is read and set under the lock so that concurrent stdout and stderr
                // callbacks produce only one warning per window.
                announce = !_throttleAnnounced;
                _throttleAnnounced = true;
            }

            // The warning is written outside the lock so a slow logger does not block other output
            // threads on the gate.
            if (announce)
            {
                // One line per window, never one per dropped line: announcing each drop would
                // recreate the very flood the throttle exists to bound.
                _logger.Warning(
                    "Engine output exceeded the rate limit; further lines this second are dropped",
                    new LogField("limitPerSecond", MaximumLinesPerSecond));
            }
        }
    }
}
