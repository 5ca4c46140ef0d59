/*
 * Runs one external proxy engine process for a profile and reports its state. Start, Stop, Restart
 * and crash recovery are serialized on the one-slot _lifecycle semaphore. StartCore resolves and
 * verifies the binary, reserves a loopback port, checks compatibility, builds a stdin-delivered
 * configuration, launches the process, then polls the port until it listens. Once the engine is
 * running, a timer probes the listener, and the process Exited event passes unexpected exits to a
 * thread-pool handler that restarts from the stored plan or gives up. Observable fields live under
 * _stateGate, and state changes go through SetState, which raises StateChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Brinoto.Core.Errors;
using Brinoto.Core.Profiles;
using Brinoto.Diagnostics.Logging;
using Brinoto.Engines;
using Brinoto.Platform.Network;
using Brinoto.Platform.Processes;

namespace Brinoto.Service.Engines
{
    /// <summary>
    /// Owns the life of a proxy engine process: start, readiness, supervision, restart on crash, and orderly stop.
    /// </summary>
    public sealed class EngineSupervisor : IDisposable
    {
        /// <summary>
        /// How many trailing output lines BuildExitDetail appends to an exit message.
        /// </summary>
        private const int ExitDetailLineCount = 5;

        private readonly IProxyEngine _engine;
        private readonly EngineBinaryResolver _resolver;
        private readonly IProcessLauncher _launcher;
        private readonly ILoopbackPortAllocator _portAllocator;
        private readonly ILoopbackProbe _probe;
        private readonly CrashLoopPolicy _crashPolicy;
        private readonly EngineSupervisorOptions _options;
        private readonly Logger _logger;
        /// <summary>
        /// Expected SHA-256 passed to EngineBinaryResolver.Verify; a binary that Verify reports as
        /// not pinned only produces a warning and still starts.
        /// </summary>
        private readonly string _pinnedSha256;

        /// <summary>
        /// One slot, so only one lifecycle operation runs at a time; callers wait up to
        /// LifecycleLockTimeout and report EngineBusy if the slot stays taken.
        /// </summary>
        private readonly SemaphoreSlim _lifecycle = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Short lock for reading and writing the fields below; it is not held across sleeps, stop
        /// waits or StateChanged callbacks.
        /// </summary>
        private readonly object _stateGate = new object();

        private EngineRunState _state = EngineRunState.Stopped;
        private DateTime _stateChangedUtc = DateTime.UtcNow;
        private ErrorCode _lastError = ErrorCode.Success;
        private string? _lastErrorDetail;

        /// <summary>
        /// The current engine process; StopCore clears it, and OnProcessExited compares the sender
        /// against it to ignore exits from a process that is no longer current.
        /// </summary>
        private ILaunchedProcess? _process;
        private EngineOutputPump? _pump;
        private Stopwatch? _uptime;
        private int? _socksPort;
        private string? _profileId;
        /// <summary>
        /// Last launched plan, which StopCore does not clear, so Restart reuses its pinned server
        /// address and crash recovery restarts with the same profile and policy.
        /// </summary>
        private ConnectionPlan? _plan;
        private System.Threading.Timer? _healthTimer;
        /// <summary>
        /// Volatile because the exit handler, the health timer and the crash worker read these
        /// flags on other threads without taking a lock.
        /// </summary>
        private volatile bool _disposed;
        private volatile bool _stopRequested;

        public EngineSupervisor(
            IProxyEngine engine,
            EngineBinaryResolver resolver,
            IProcessLauncher launcher,
            ILoopbackPortAllocator portAllocator,
            ILoopbackProbe probe,
            Logger logger,
            EngineSupervisorOptions? options = null,
            CrashLoopPolicy? crashPolicy = null,
            string? pinnedSha256 = null)
        {
            if (engine == null) { throw new ArgumentNullException("engine"); }
            if (resolver == null) { throw new ArgumentNullException("resolver"); }
            if (launcher == null) { throw new ArgumentNullException("launcher"); }
            if (portAllocator == null) { throw new ArgumentNullException("portAllocator"); }
            if (probe == null) { throw new ArgumentNullException("probe"); }
            if (logger == null) { throw new ArgumentNullException("logger"); }

            _engine = engine;
            _resolver = resolver;
            _launcher = launcher;
            _portAllocator = portAllocator;
            _probe = probe;
            _logger = logger.ForCategory("engine");
            _options = options ?? new EngineSupervisorOptions();
            _crashPolicy = crashPolicy ?? new CrashLoopPolicy();
            _pinnedSha256 = pinnedSha256;
        }

        /// <summary>Raised whenever the observable state changes. May be raised on a background thread.</summary>
        public event EventHandler<EngineStatus>? StateChanged;

        public IProxyEngine Engine { get { return _engine; } }

        /// <summary>
        /// Returns an empty list before the first launch; StopCore does not clear _pump, so after a
        /// stop this still returns the last engine's lines.
        /// </summary>
        public IList<string> RecentOutput
        {
            get
            {
                EngineOutputPump? pump = _pump;
                return pump == null ? new List<string>() : pump.RecentLines;
            }
        }

        /// <summary>Returns the current status snapshot.</summary>
        public EngineStatus GetStatus()
        {
            // Reading under the lock keeps state, error and port consistent with one another;
            // ProcessId is reported only while the process is still running.
            lock (_stateGate)
            {
                EngineRunState state = _state;
                string? engineName = _engine.Descriptor.DisplayName;
                string? engineVersion = _engine.Descriptor.Version;
                int? processId = (_process != null && _process.IsRunning) ? (int?)_process.ProcessId : null;
                return new EngineStatus(state, engineName, engineVersion, processId, _socksPort, _profileId, _lastError, _lastErrorDetail, _crashPolicy.RecentCrashCount, _stateChangedUtc);
            }
        }

        /// <summary>Starts the engine for the given profile. Blocks until the engine is ready or has failed.</summary>
        public EngineOperationResult Start(Profile profile, CompatibilityPolicy policy, CancellationToken cancellationToken = default(CancellationToken), string? pinnedServerAddress = null)
        {
            if (profile == null) { throw new ArgumentNullException("profile"); }
            // Gives up with EngineBusy after LifecycleLockTimeout (30 s by default) instead of
            // waiting indefinitely.
            if (!TryEnterLifecycle())
            {
                return EngineOperationResult.Failure(GetStatus(), ErrorCode.EngineBusy, "Another engine operation is in progress.");
            }
            try
            {
                if (_disposed)
                {
                    return EngineOperationResult.Failure(GetStatus(), ErrorCode.EngineBusy, "The supervisor has been disposed.");
                }
                // A start for the profile that is already running keeps the existing process; a
                // different profile, or a process that has died, falls through to a full stop and
                // start.
                if (IsRunningFor(profile.Id))
                {
                    _logger.Information("Engine already running for this profile; start is a no-op", new LogField("profileId", profile.Id));
                    return EngineOperationResult.Success(GetStatus());
                }
                // Clears any previous engine first. Resetting _stopRequested afterwards lets the
                // readiness loop and crash handling run again, and resetting the crash policy
                // gives the new start an empty crash history.
                StopCore(true);
                _stopRequested = false;
                _crashPolicy.Reset();
                return StartCore(profile, policy, cancellationToken, pinnedServerAddress);
            }
            finally
            {
                _lifecycle.Release();
            }
        }

        /// <summary>Stops the engine if it is running.</summary>
        public EngineOperationResult Stop()
        {
            if (!TryEnterLifecycle())
            {
                return EngineOperationResult.Failure(GetStatus(), ErrorCode.EngineBusy, "Another engine operation is in progress.");
            }
            try
            {
                // Set before StopCore so the exit handler, the health timer and any crash handler
                // still sleeping before its restart all stand down.
                _stopRequested = true;
                StopCore(true);
                // Stopped is set here because StopCore leaves the state at Stopping, or unchanged
                // when there was no process.
                SetState(EngineRunState.Stopped, ErrorCode.Success, null);
                return EngineOperationResult.Success(GetStatus());
            }
            finally
            {
                _lifecycle.Release();
            }
        }

        /// <summary>Stops and restarts the engine with the given profile and policy, keeping the current pinned server address.</summary>
        public EngineOperationResult Restart(Profile profile, CompatibilityPolicy policy, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (profile == null) { throw new ArgumentNullException("profile"); }
            if (!TryEnterLifecycle())
            {
                return EngineOperationResult.Failure(GetStatus(), ErrorCode.EngineBusy, "Another engine operation is in progress.");
            }
            try
            {
                StopCore(true);
                _stopRequested = false;
                _crashPolicy.Reset();
                // There is no already-running check, so any running process is replaced; the
                // server address comes from the previous plan, or is null if nothing has been
                // launched.
                return StartCore(profile, policy, cancellationToken, PinnedAddress());
            }
            finally
            {
                _lifecycle.Release();
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The flags are set before the wait, so an in-flight start's readiness loop returns
            // early and releases the lifecycle lock sooner.
            _disposed = true;
            _stopRequested = true;
            // Waits at most five seconds for an in-flight operation; the engine is stopped whether
            // or not the lock was obtained. The semaphore is left undisposed, because that operation
            // still releases it and a later Start or Stop still waits on it.
            bool acquired = _lifecycle.Wait(TimeSpan.FromSeconds(5.0));
            try
            {
                StopCore(true);
            }
            finally
            {
                if (acquired)
                {
                    _lifecycle.Release();
                }
            }
        }

        private bool TryEnterLifecycle()
        {
            return _lifecycle.Wait(_options.LifecycleLockTimeout);
        }

        /// <summary>
        /// True only when all three hold: the Running state, the same profile id compared
        /// ordinally, and a live process; anything else makes Start stop and relaunch.
        /// </summary>
        private bool IsRunningFor(string profileId)
        {
            lock (_stateGate)
            {
                return _state == EngineRunState.Running
                    && string.Equals(_profileId, profileId, StringComparison.Ordinal)
                    && _process != null && _process.IsRunning;
            }
        }

        private string? PinnedAddress()
        {
            lock (_stateGate)
            {
                return _plan == null ? null : _plan.PinnedServerAddress;
            }
        }

        /// <summary>
        /// Runs the startup pipeline, turning each failing step into Fail with its own ErrorCode,
        /// which leaves the state at Failed. The caller must already hold _lifecycle and must have
        /// stopped any previous process.
        /// </summary>
        private EngineOperationResult StartCore(Profile profile, CompatibilityPolicy policy, CancellationToken cancellationToken, string? pinnedServerAddress)
        {
            SetState(EngineRunState.Starting, ErrorCode.Success, null);

            // 1. resolve the binary
            string executablePath;
            try
            {
                executablePath = _resolver.Resolve(_engine.Descriptor);
            }
            catch (EngineBinaryException exception)
            {
                return Fail(ErrorCode.EngineBinaryMissing, exception.Message);
            }

            // 1b. verify integrity
            try
            {
                // An EngineBinaryException or IOException during verification aborts the start as
                // EngineBinaryCorrupt; an unpinned result is allowed and only logged.
                EngineBinaryVerification verification = EngineBinaryResolver.Verify(executablePath, _pinnedSha256);
                if (verification.Pinned)
                {
                    _logger.Information("Engine binary matches its pinned hash", new LogField("engine", _engine.Descriptor.DisplayName), new LogField("sha256", verification.ShortDigest));
                }
                else
                {
                    _logger.Warning("Engine binary is not pinned to a hash; its integrity was not verified", new LogField("engine", _engine.Descriptor.DisplayName), new LogField("sha256", verification.ShortDigest));
                }
            }
            catch (EngineBinaryException exception)
            {
                return Fail(ErrorCode.EngineBinaryCorrupt, exception.Message);
            }
            catch (IOException exception)
            {
                return Fail(ErrorCode.EngineBinaryCorrupt, "The engine binary could not be read: " + exception.Message);
            }

            // 2. reserve a local port
            int port;
            try
            {
                // The readiness loop and, later, the health monitor probe this same port.
                port = _portAllocator.Allocate();
            }
            catch (Platform.PlatformQueryException exception)
            {
                return Fail(ErrorCode.PortAllocationFailed, exception.Message);
            }

            ConnectionPlan plan = new ConnectionPlan(profile, new LocalInboundSettings(port, true), policy);
            // Stored on the plan, which becomes _plan, so Restart and crash recovery reuse the
            // same pinned address.
            plan.PinnedServerAddress = pinnedServerAddress;

            // 3. compatibility
            EngineCompatibilityResult compatibility = _engine.Evaluate(plan);
            if (!compatibility.IsUsable)
            {
                // Unmeasured maps to a feature error; every other unusable verdict means
                // the engine cannot run the profile.
                ErrorCode code = compatibility.Verdict == EngineCompatibilityVerdict.Unmeasured
                    ? ErrorCode.ProfileFeatureUnsupported
                    : ErrorCode.ProfileUnsupportedByEngine;
                return Fail(code, compatibility.TechnicalDetail);
            }
            // A usable verdict can still require an announcement; the start goes ahead, and a
            // warning records the policy and the offending value.
            if (compatibility.RequiresAnnouncement)
            {
                _logger.Warning("Profile accepted only because the compatibility policy permits a weak cipher", new LogField("policy", policy), new LogField("value", compatibility.OffendingValue));
            }

            // 4. configuration
            EngineConfigDocument document;
            try
            {
                document = _engine.BuildConfiguration(plan);
            }
            catch (EngineConfigurationException exception)
            {
                return Fail(ErrorCode.EngineConfigurationInvalid, exception.Message);
            }

            // Only the document's SafeSummary is logged, not its content.
            _logger.Information("Starting engine", new LogField("engine", _engine.Descriptor.DisplayName), new LogField("version", _engine.Descriptor.Version), new LogField("plan", plan.DescribeShape()), new LogField("config", document.SafeSummary));

            return LaunchAndWait(executablePath, document, plan, profile, cancellationToken);
        }

        private EngineOperationResult LaunchAndWait(string executablePath, EngineConfigDocument document, ConnectionPlan plan, Profile profile, CancellationToken cancellationToken)
        {
            // Created before launch so BuildExitDetail can read its buffer if the engine dies
            // during startup.
            EngineOutputPump pump = new EngineOutputPump(_logger);

            ILaunchedProcess process;
            try
            {
                // Arguments are built with null, and the working directory is the binary's folder,
                // or the current directory when GetDirectoryName returns null.
                ProcessLaunchRequest request = new ProcessLaunchRequest(executablePath, _engine.BuildArguments(null), Path.GetDirectoryName(executablePath) ?? ".");
                // Only stdin delivery is supported. Stdin stays open only for engines whose stop
                // strategy is closing it, because StopCore closes it as their stop signal.
                if (document.Delivery == ConfigDelivery.StandardInput)
                {
                    request.StandardInput = document.Content.Reveal();
                    request.KeepStandardInputOpen = _engine.Descriptor.StopStrategy == EngineStopStrategy.CloseStandardInput;
                }
                else
                {
                    return Fail(ErrorCode.EngineConfigurationInvalid, "File-delivered configuration is not implemented; this engine must use stdin.");
                }
                process = _launcher.Launch(request);
            }
            catch (Platform.PlatformQueryException exception)
            {
                return Fail(ErrorCode.EngineStartFailed, exception.Message);
            }

            // The Exited handler is attached only after launch; an exit before this point is still
            // caught by the readiness loop's IsRunning check.
            pump.Attach(process);
            process.Exited += OnProcessExited;

            // Publishes the new process and its bookkeeping together, so GetStatus, IsRunningFor
            // and the exit handler treat it as current from here on.
            lock (_stateGate)
            {
                _process = process;
                _pump = pump;
                _plan = plan;
                _profileId = profile.Id;
                _socksPort = plan.LocalInbound.Port;
                _uptime = Stopwatch.StartNew();
            }

            // Runs with _lifecycle still held, so Stop and the other lifecycle calls wait out the
            // whole startup window.
            EngineOperationResult readiness = WaitForReadiness(pump, process, plan.LocalInbound.Port, cancellationToken);
            if (!readiness.Succeeded)
            {
                // The launched process is stopped and cleared before the failure is returned, so
                // no half-started engine is left behind. The stop passes through Stopping, so the
                // failure is set again afterwards.
                StopCore(true);
                SetState(EngineRunState.Failed, readiness.Error.Code, readiness.Error.TechnicalDetail);
                return readiness;
            }

            // The health timer starts only after Running is set, because OnHealthCheck ignores
            // every other state.
            SetState(EngineRunState.Running, ErrorCode.Success, null);
            StartHealthMonitor();
            _logger.Information("Engine is ready", new LogField("engine", _engine.Descriptor.DisplayName), new LogField("pid", process.ProcessId), new LogField("socks", "127.0.0.1:" + plan.LocalInbound.Port.ToString()));
            return EngineOperationResult.Success(GetStatus());
        }

        /// <summary>
        /// Polls until the port accepts a connection or StartupTimeout passes. With the defaults
        /// that is about 15 s, and each round costs up to 0.5 s of probing plus 0.1 s of sleep. A
        /// stop request, cancellation and an early exit are each checked before every probe.
        /// </summary>
        private EngineOperationResult WaitForReadiness(EngineOutputPump pump, ILaunchedProcess process, int port, CancellationToken cancellationToken)
        {
            Stopwatch elapsed = Stopwatch.StartNew();
            TimeSpan limit = _options.StartupTimeout;
            while (elapsed.Elapsed < limit)
            {
                if (_stopRequested)
                {
                    return Fail(ErrorCode.EngineStartFailed, "The start was cancelled by a stop request.");
                }
                if (cancellationToken.IsCancellationRequested)
                {
                    return Fail(ErrorCode.OperationCancelled, "The engine start was cancelled.");
                }
                if (!process.IsRunning)
                {
                    // Gives the exited process up to 2 s to flush its output, so the exit detail
                    // can include its last lines.
                    process.WaitForOutput(OutputSettleBudget);
                    return Fail(ErrorCode.EngineExitedEarly, BuildExitDetail(pump, process, "The engine exited during startup."));
                }
                if (_probe.IsListening(port, _options.ReadinessProbeTimeout))
                {
                    return EngineOperationResult.Success(GetStatus());
                }
                Thread.Sleep(_options.ReadinessPollInterval);
            }
            return Fail(ErrorCode.EngineReadinessTimeout, string.Format(CultureInfo.InvariantCulture, "The engine did not accept a connection on its local listener within {0} seconds.", limit.TotalSeconds));
        }

        private static readonly TimeSpan OutputSettleBudget = TimeSpan.FromSeconds(2.0);

        /// <summary>
        /// Example: exit code 1 with eight captured lines gives the prefix, then " Exit code 1.",
        /// then " Last output: " followed by the last five lines joined with " | ". A missing exit
        /// code reads "unknown", and an empty buffer adds no output part.
        /// </summary>
        private static string BuildExitDetail(EngineOutputPump? pump, ILaunchedProcess process, string prefix)
        {
            int? exitCode = process.ExitCode;
            string detail = prefix + " Exit code " + (exitCode.HasValue ? exitCode.Value.ToString(CultureInfo.InvariantCulture) : "unknown") + ".";
            if (pump != null)
            {
                IList<string> lines = pump.RecentLines;
                int take = Math.Min(ExitDetailLineCount, lines.Count);
                if (take > 0)
                {
                    List<string> tail = new List<string>(take);
                    for (int index = lines.Count - take; index < lines.Count; index++)
                    {
                        tail.Add(lines[index]);
                    }
                    detail += " Last output: " + string.Join(" | ", tail.ToArray());
                }
            }
            return detail;
        }

        /// <summary>
        /// Takes the process out of _process first, so a late exit event no longer matches it, then
        /// stops it outside the lock. Passing deliberate as false lets an ignored graceful stop be
        /// recorded as EngineForcedKill; the give-up path in HandleCrash is the only caller that
        /// passes false.
        /// </summary>
        private void StopCore(bool deliberate)
        {
            StopHealthMonitor();
            ILaunchedProcess? process;
            EngineOutputPump? pump;
            lock (_stateGate)
            {
                process = _process;
                pump = _pump;
                _process = null;
            }
            if (process == null)
            {
                lock (_stateGate)
                {
                    _socksPort = null;
                    _uptime = null;
                }
                return;
            }

            // Passes the existing error through, so entering Stopping does not erase why the
            // engine is being stopped.
            SetState(EngineRunState.Stopping, _lastError, _lastErrorDetail);
            // Unsubscribed before the process is stopped, so this stop's exit does not reach
            // OnProcessExited.
            process.Exited -= OnProcessExited;

            try
            {
                if (process.IsRunning)
                {
                    // Only CloseStandardInput engines get the stdin close; all others go straight to
                    // Terminate. With default options a stop can take up to 5 s graceful plus 5 s
                    // forced.
                    bool stoppedGracefully = false;
                    if (_engine.Descriptor.StopStrategy == EngineStopStrategy.CloseStandardInput)
                    {
                        process.CloseStandardInput();
                        stoppedGracefully = process.WaitForExit(_options.GracefulStopTimeout);
                        if (!stoppedGracefully)
                        {
                            _logger.Warning("Engine did not stop gracefully; terminating", new LogField("pid", process.ProcessId), new LogField("timeoutSeconds", _options.GracefulStopTimeout.TotalSeconds));
                            if (!deliberate)
                            {
                                SetLastError(ErrorCode.EngineForcedKill, "The engine had to be terminated after ignoring a graceful stop.");
                            }
                        }
                    }
                    if (!stoppedGracefully)
                    {
                        process.Terminate();
                        if (!process.WaitForExit(_options.ForcedStopTimeout))
                        {
                            _logger.Error("Engine did not exit after termination", new LogField("pid", process.ProcessId));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Stop failures are logged and swallowed; the finally block still detaches the
                // pump, disposes the process and clears the port and uptime.
                _logger.Error("Stopping the engine failed", exception);
            }
            finally
            {
                if (pump != null)
                {
                    pump.Detach(process);
                }
                process.Dispose();
                lock (_stateGate)
                {
                    _socksPort = null;
                    _uptime = null;
                }
            }
        }

        /// <summary>
        /// Only filters the exit and captures uptime here; HandleCrash is queued to the thread
        /// pool, so the restart delay and the new launch do not run inside the event callback.
        /// </summary>
        private void OnProcessExited(object? sender, EventArgs e)
        {
            // Exits that follow Stop or Dispose are not treated as crashes.
            if (_disposed || _stopRequested)
            {
                return;
            }
            ILaunchedProcess? exited = sender as ILaunchedProcess;
            TimeSpan ranFor = TimeSpan.Zero;
            lock (_stateGate)
            {
                // Drops exits from a process that has already been replaced or cleared by
                // StopCore, so only the current engine's exit can start crash handling. An exit
                // while Starting is the readiness loop's to report as a failed start.
                if (!ReferenceEquals(exited, _process) || _state == EngineRunState.Starting)
                {
                    return;
                }
                if (_uptime != null)
                {
                    ranFor = _uptime.Elapsed;
                }
            }
            _logger.Warning("Engine exited unexpectedly", new LogField("pid", exited == null ? 0 : exited.ProcessId), new LogField("ranForSeconds", Math.Round(ranFor.TotalSeconds, 1)));

            ThreadPool.QueueUserWorkItem(delegate(object? _)
            {
                HandleCrash(ranFor);
            });
        }

        /// <summary>
        /// CrashLoopPolicy uses the uptime to choose between restarting after a delay and giving
        /// up. Giving up stops the process and sets Failed with EngineCrashLoop. Otherwise the
        /// state becomes Restarting, the handler sleeps, rechecks the stop flags, then replays the
        /// stored plan through StartCore under _lifecycle. If the lock is not obtained within
        /// LifecycleLockTimeout, this crash's handling is dropped.
        /// </summary>
        private void HandleCrash(TimeSpan ranFor)
        {
            if (_disposed || _stopRequested)
            {
                return;
            }
            TimeSpan delay;
            CrashResponse response = _crashPolicy.RecordCrash(ranFor, out delay);
            if (response == CrashResponse.GiveUp)
            {
                if (!TryEnterLifecycle())
                {
                    return;
                }
                try
                {
                    StopCore(false);
                    SetState(EngineRunState.Failed, ErrorCode.EngineCrashLoop, "The engine crashed repeatedly and is no longer being restarted.");
                }
                finally
                {
                    _lifecycle.Release();
                }
                _logger.Error("Engine crash loop; giving up", new LogField("crashes", _crashPolicy.RecentCrashCount));
                return;
            }

            SetState(EngineRunState.Restarting, ErrorCode.EngineCrashed, "The engine exited unexpectedly.");
            _logger.Warning("Restarting engine after a crash", new LogField("delaySeconds", Math.Round(delay.TotalSeconds, 2)), new LogField("attempt", _crashPolicy.RecentCrashCount));
            // Sleeps without the lifecycle lock, so a Stop during the delay can proceed, and the
            // recheck below then abandons the restart.
            Thread.Sleep(delay);

            if (_disposed || _stopRequested)
            {
                return;
            }
            if (!TryEnterLifecycle())
            {
                return;
            }
            try
            {
                ConnectionPlan? plan;
                lock (_stateGate)
                {
                    plan = _plan;
                }
                if (plan == null)
                {
                    return;
                }
                // Clears the dead process, which is still stored in _process because the exit
                // handler does not remove it.
                StopCore(true);
                // The crash policy is not reset here, unlike in Start and Restart, so repeated
                // crashes build up toward GiveUp. The result is not inspected; a failed restart
                // shows up as the Failed state that StartCore leaves behind.
                StartCore(plan.Profile, plan.CompatibilityPolicy, CancellationToken.None, plan.PinnedServerAddress);
            }
            catch (Exception exception)
            {
                _logger.Error("Restarting the engine failed", exception);
            }
            finally
            {
                _lifecycle.Release();
            }
        }

        private void StartHealthMonitor()
        {
            StopHealthMonitor();
            // Fires first after one interval and then once per interval, every 5 s by default.
            _healthTimer = new System.Threading.Timer(OnHealthCheck, null, _options.HealthCheckInterval, _options.HealthCheckInterval);
        }

        private void StopHealthMonitor()
        {
            System.Threading.Timer? timer = _healthTimer;
            // The field is cleared before the timer is disposed; a callback already running can
            // still finish, and it then hits the flag and state checks in OnHealthCheck.
            _healthTimer = null;
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        /// <summary>
        /// A failed probe on a live process only records EngineCrashed as the last error: the state
        /// stays Running, nothing is restarted and StateChanged is not raised.
        /// </summary>
        private void OnHealthCheck(object? state)
        {
            if (_disposed || _stopRequested)
            {
                return;
            }
            ILaunchedProcess? process;
            int? port;
            lock (_stateGate)
            {
                if (_state != EngineRunState.Running)
                {
                    return;
                }
                process = _process;
                port = _socksPort;
            }
            if (process == null || !port.HasValue)
            {
                return;
            }
            if (!process.IsRunning)
            {
                // the exit handler decides what to do; do not double handle here
                return;
            }
            if (_probe.IsListening(port.Value, _options.HealthProbeTimeout))
            {
                return;
            }
            _logger.Warning("Engine process is alive but its local listener is not accepting connections", new LogField("pid", process.ProcessId), new LogField("port", port.Value));
            SetLastError(ErrorCode.EngineCrashed, "The engine is running but its local listener stopped accepting connections.");
        }

        /// <summary>
        /// All startup failures pass through here, so the state is Failed and StateChanged has
        /// fired before the caller receives the result.
        /// </summary>
        private EngineOperationResult Fail(ErrorCode code, string? detail)
        {
            SetState(EngineRunState.Failed, code, detail);
            _logger.Error("Engine operation failed", new LogField("code", code), new LogField("detail", detail));
            return EngineOperationResult.Failure(GetStatus(), code, detail);
        }

        /// <summary>
        /// Changes only the error fields; the state, the timestamp and StateChanged are left
        /// untouched.
        /// </summary>
        private void SetLastError(ErrorCode code, string? detail)
        {
            lock (_stateGate)
            {
                _lastError = code;
                _lastErrorDetail = detail;
            }
        }

        /// <summary>
        /// The event is raised after the lock is released and carries a fresh snapshot, so handlers
        /// can call GetStatus without deadlocking.
        /// </summary>
        private void SetState(EngineRunState state, ErrorCode error, string? detail)
        {
            lock (_stateGate)
            {
                _state = state;
                _stateChangedUtc = DateTime.UtcNow;
                _lastError = error;
                _lastErrorDetail = detail;
            }

            EngineStatus snapshot = GetStatus();
            EventHandler<EngineStatus>? handler = StateChanged;
            if (handler != null)
            {
                try
                {
                    handler(this, snapshot);
                }
                catch (Exception)
                {
                    // a subscriber must not break the supervisor
                }
            }
        }
    }

    /// <summary>Timeouts that govern engine supervision.</summary>
    public sealed class EngineSupervisorOptions
    {
        /// <summary>
        /// With these defaults a start waits up to 15 s for readiness, and a stop takes up to 10 s.
        /// </summary>
        public EngineSupervisorOptions()
        {
            StartupTimeout = TimeSpan.FromSeconds(15.0);
            ReadinessPollInterval = TimeSpan.FromMilliseconds(100.0);
            ReadinessProbeTimeout = TimeSpan.FromMilliseconds(500.0);
            GracefulStopTimeout = TimeSpan.FromSeconds(5.0);
            ForcedStopTimeout = TimeSpan.FromSeconds(5.0);
            HealthCheckInterval = TimeSpan.FromSeconds(5.0);
            HealthProbeTimeout = TimeSpan.FromSeconds(2.0);
            LifecycleLockTimeout = TimeSpan.FromSeconds(30.0);
        }

        public TimeSpan StartupTimeout { get; set; }
        public TimeSpan ReadinessPollInterval { get; set; }
        public TimeSpan ReadinessProbeTimeout { get; set; }
        public TimeSpan GracefulStopTimeout { get; set; }
        public TimeSpan ForcedStopTimeout { get; set; }
        public TimeSpan HealthCheckInterval { get; set; }
        public TimeSpan HealthProbeTimeout { get; set; }
        public TimeSpan LifecycleLockTimeout { get; set; }

        public static EngineSupervisorOptions CreateForTests()
        {
            return new EngineSupervisorOptions
            {
                StartupTimeout = TimeSpan.FromSeconds(5.0),
                ReadinessPollInterval = TimeSpan.FromMilliseconds(25.0),
                ReadinessProbeTimeout = TimeSpan.FromMilliseconds(250.0),
                GracefulStopTimeout = TimeSpan.FromSeconds(2.0),
                ForcedStopTimeout = TimeSpan.FromSeconds(2.0),
                HealthCheckInterval = TimeSpan.FromMilliseconds(200.0),
                HealthProbeTimeout = TimeSpan.FromMilliseconds(500.0),
                LifecycleLockTimeout = TimeSpan.FromSeconds(10.0)
            };
        }
    }
}
