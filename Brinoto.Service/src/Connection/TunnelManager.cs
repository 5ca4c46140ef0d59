/*
 * Runs the tunnel engine as a child process and tracks it through the Stopped, Starting and Ready
 * states, guarded by one lock. Start refuses to run when a tunnel-marked adapter already exists.
 * It then resolves and checks the engine binary, writes a freshly built configuration, launches
 * the process inside a job, and polls the network underlay until exactly one tunnel adapter is up.
 * Any failure after the launch runs Stop. Stop takes the process and job out of the shared fields
 * under the lock and tears them down outside it, then removes the configuration file. Engine
 * output lines feed a small bounded buffer that error messages quote, and health checks use
 * IsAdapterStillPresent to confirm the adapter still exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Diagnostics.Logging;
using Brinoto.Engines;
using Brinoto.Engines.SingBox;
using Brinoto.Platform.Network;
using Brinoto.Platform.Processes;
using Brinoto.Service.Engines;

namespace Brinoto.Service.Connection
{
    /// <summary>
    /// Owns the tunnel engine.
    /// </summary>
    public sealed class TunnelSupervisor : IDisposable
    {
        private readonly Brinoto.Engines.SingBox.SingBoxTunnelEngine _engine;
        private readonly EngineBinaryResolver _resolver;
        private readonly IProcessLauncher _launcher;
        private readonly IUnderlayReader _underlay;
        private readonly TunnelConfigFile _configFile;
        private readonly Brinoto.Diagnostics.Logging.Logger _log;
        private readonly ConnectionOptions _options;

        /// <summary>
        /// Start sets these three together and Stop clears them together, always under _gate; a
        /// non-null _interfaceId is only kept while the state is Ready.
        /// </summary>
        private ILaunchedProcess _process;
        private ProcessJob _job;
        private NetworkInterfaceId _interfaceId;
        private TunnelState _state = TunnelState.Stopped;
        /// <summary>
        /// Reset on every start and reported through GetStatus together with _detail.
        /// </summary>
        private ErrorCode _lastError = ErrorCode.None;
        private string _detail;
        private bool _disposed;

        /// <summary>
        /// Guards every mutable field and _recentOutput. It is never held across process calls,
        /// sleeps or underlay reads, so the output callback and GetStatus do not wait on a slow
        /// start or stop.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Holds at most 8 lines of at most 200 characters each; see OnOutput.
        /// </summary>
        private readonly List<string> _recentOutput = new List<string>();

        /// <summary>
        /// Every dependency except options is required. A null options argument falls back to a
        /// default ConnectionOptions, whose timeouts Stop and WaitForAdapter read.
        /// </summary>
        public TunnelSupervisor(
            Brinoto.Engines.SingBox.SingBoxTunnelEngine engine,
            EngineBinaryResolver resolver,
            IProcessLauncher launcher,
            IUnderlayReader underlay,
            TunnelConfigFile configFile,
            Logger log,
            ConnectionOptions options)
        {
            if (engine == null) throw new ArgumentNullException("engine");
            if (resolver == null) throw new ArgumentNullException("resolver");
            if (launcher == null) throw new ArgumentNullException("launcher");
            if (underlay == null) throw new ArgumentNullException("underlay");
            if (configFile == null) throw new ArgumentNullException("configFile");
            if (log == null) throw new ArgumentNullException("log");

            _engine = engine;
            _resolver = resolver;
            _launcher = launcher;
            _underlay = underlay;
            _configFile = configFile;
            _log = log.ForCategory("tunnel");
            _options = options ?? new ConnectionOptions();
        }

        /// <summary>
        /// Current status.
        /// </summary>
        public TunnelStatus GetStatus()
        {
            lock (_gate)
            {
                // The process id is reported only while the process is running, so an engine that
                // has died shows no pid even before Stop clears the fields.
                return new TunnelStatus(
                    _state,
                    _interfaceId,
                    _process != null && _process.IsRunning ? (int?)_process.ProcessId : null,
                    _lastError,
                    _detail);
            }
        }

        /// <summary>
        /// The recent engine output, kept bounded.
        /// </summary>
        public IList<string> RecentOutput
        {
            get
            {
                lock (_gate)
                {
                    // Returns a copy so callers can enumerate it without holding the lock while
                    // OnOutput keeps appending.
                    return new List<string>(_recentOutput);
                }
            }
        }

        /// <summary>
        /// Starts the engine and waits for its adapter. The configuration is
        /// built again on every start.
        /// </summary>
        public NetworkInterfaceId Start(TunnelSettings settings, CancellationToken cancellationToken)
        {
            if (settings == null) throw new ArgumentNullException("settings");

            lock (_gate)
            {
                if (_disposed) throw new TunnelException(ErrorCode.TunnelEngineCrashed, "The tunnel supervisor has been disposed.");
                // A tunnel that is already Ready is returned as is, so a repeated Start does not
                // relaunch the engine.
                if (_state == TunnelState.Ready && _interfaceId != null)
                {
                    return _interfaceId;
                }
            }

            // Runs before anything is launched, so an adapter that existed before this run is
            // never adopted as this run's tunnel.
            RefuseIfAnAdapterIsAlreadyThere(settings.InterfaceName);

            string engineBinary;
            try
            {
                // Only resolver failures become TunnelEngineMissing; any other exception from
                // Resolve propagates unchanged.
                engineBinary = _resolver.Resolve(_engine.Descriptor);
            }
            catch (EngineBinaryException ex)
            {
                throw new TunnelException(ErrorCode.TunnelEngineMissing,
                    "The tunnel engine binary is missing or failed verification: " + ex.Message);
            }

            // The configuration is rebuilt from the settings and written before launch, because
            // the launch arguments point at the written path.
            EngineConfigDocument configuration = _engine.BuildConfiguration(settings);
            string configPath = _configFile.Write(configuration);

            _log.Information("Starting the tunnel", new LogField("shape", configuration.SafeSummary), new LogField("engine", _engine.Descriptor.Version));
            // The job is created before the launch so it can be disposed together with the
            // configuration file if the launch throws.
            ProcessJob job = new ProcessJob();
            ILaunchedProcess process;
            try
            {
                process = _launcher.Launch(new ProcessLaunchRequest(
                    engineBinary,
                    _engine.BuildArguments(configPath),
                    Path.GetDirectoryName(engineBinary) ?? "."));
            }
            catch (Exception ex)
            {
                // Nothing has been stored in the fields yet, so Stop could not clean up here; this
                // block is the only cleanup for a failed launch.
                job.Dispose();
                _configFile.Remove();
                throw new TunnelException(ErrorCode.TunnelEngineCrashed,
                    "The tunnel engine did not start: " + ex.Message);
            }

            process.OutputReceived += OnOutput;

            lock (_gate)
            {
                _process = process;
                _job = job;
                _state = TunnelState.Starting;
                _lastError = ErrorCode.None;
                _detail = null;
                // Cleared so diagnosis messages quote only this run's output.
                _recentOutput.Clear();
            }

            try
            {
                // Putting the process into the job is best effort. GetProcessById throws
                // ArgumentException when the process has already exited, and WaitForAdapter then
                // reports the crash.
                try { job.TryAssign(System.Diagnostics.Process.GetProcessById(process.ProcessId)); }
                catch (ArgumentException) { }

                NetworkInterfaceId id = WaitForAdapter(settings.InterfaceName, process, cancellationToken);
                lock (_gate)
                {
                    _interfaceId = id;
                    _state = TunnelState.Ready;
                }

                _log.Information("The tunnel adapter is up", new LogField("interface", id.Canonical), new LogField("pid", process.ProcessId));
                return id;
            }
            catch
            {
                // Timeout, crash, adapter conflict and cancellation all tear down the process, the
                // job and the configuration before the original exception is rethrown.
                Stop();
                throw;
            }
        }

        /// <summary>
        /// Stops the engine.
        /// </summary>
        public void Stop()
        {
            ILaunchedProcess process;
            ProcessJob job;
            // Taking the objects out and clearing the fields under the lock means only one of two
            // concurrent Stop calls gets the process and the job to tear down.
            lock (_gate)
            {
                process = _process;
                job = _job;
                _process = null;
                _job = null;
                _interfaceId = null;
                _state = TunnelState.Stopped;
            }

            // With nothing running, Stop still resets the state and removes the configuration
            // file, so it may be called repeatedly.
            if (process != null)
            {
                // Unsubscribed first so no lines are added to the buffer while the process shuts
                // down.
                process.OutputReceived -= OnOutput;
                try
                {
                    process.Terminate();
                    // Waiting is bounded by the TunnelStop timeout. An InvalidOperationException
                    // from either call is ignored, and the process is disposed in every case.
                    process.WaitForExit(_options.Timeouts.TunnelStop);
                }
                catch (InvalidOperationException) { }
                finally
                {
                    process.Dispose();
                }
            }

            if (job != null)
            {
                // Ends any processes still in the job, including ones the engine started itself.
                try { job.TerminateAll(1); }
                catch (InvalidOperationException) { }
                finally { job.Dispose(); }
            }

            _configFile.Remove();
        }

        /// <summary>
        /// Whether the adapter still exists. Asked by the health checker.
        /// </summary>
        public bool IsAdapterStillPresent()
        {
            NetworkInterfaceId id;
            ILaunchedProcess process;
            lock (_gate)
            {
                id = _interfaceId;
                process = _process;
            }

            // A null id means the tunnel never reached Ready or has since been stopped.
            if (id == null)
            {
                return false;
            }
            if (process == null || !process.IsRunning)
            {
                return false;
            }

            // The process being alive is not the same as the adapter existing.
            uint index;
            // A live process with no resolvable interface index still counts as a missing adapter.
            return WindowsInterfaceResolver.TryGetIndex(id, out index);
        }

        /// <summary>
        /// Stops the engine and removes the generated configuration.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                // Setting the flag under the lock makes a second Dispose return at once and makes
                // later Start calls throw.
                if (_disposed) return;
                _disposed = true;
            }

            // Stop runs first because it removes the configuration file through _configFile before
            // that object is disposed.
            Stop();
            _configFile.Dispose();
        }

        /// <summary>
        /// Refuses to start when a tunnel adapter already exists.
        /// </summary>
        private void RefuseIfAnAdapterIsAlreadyThere(string interfaceName)
        {
            NetworkUnderlay underlay = _underlay.Read();
            List<UnderlayInterface> clashes = new List<UnderlayInterface>();
            foreach (UnderlayInterface iface in underlay.Interfaces)
            {
                if (iface.IsBrinotoTunnel)
                {
                    clashes.Add(iface);
                }
            }

            if (clashes.Count == 0)
            {
                return;
            }

            // The message shows the requested name, but matching used IsBrinotoTunnel, not the
            // name.
            throw new TunnelException(ErrorCode.TunnelAdapterNameConflict, string.Format(CultureInfo.InvariantCulture,
                "{0} adapter(s) named '{1}' already exist. Brinoto will not take over an adapter it did not create in this run.", clashes.Count, interfaceName));
        }

        private NetworkInterfaceId WaitForAdapter(string interfaceName, ILaunchedProcess process, CancellationToken cancellationToken)
        {
            // The deadline uses UTC, so changes to local time do not shorten or extend the wait.
            // For example, a 30 s readiness timeout with a 0.5 s poll interval gives roughly 60
            // passes.
            DateTime deadline = DateTime.UtcNow + _options.Timeouts.TunnelReadiness;

            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!process.IsRunning)
                {
                    throw new TunnelException(ErrorCode.TunnelEngineCrashed, BuildStartupDiagnosis(process));
                }

                NetworkUnderlay underlay = _underlay.Read();
                List<UnderlayInterface> matches = new List<UnderlayInterface>();
                foreach (UnderlayInterface iface in underlay.Interfaces)
                {
                    if (iface.IsBrinotoTunnel)
                    {
                        matches.Add(iface);
                    }
                }

                if (matches.Count > 1)
                {
                    // Two adapters answering to the tunnel's name is the wrong
                    // state, and picking one of them would mean taking over
                    // somebody else's adapter. Refuse instead.
                    throw new TunnelException(ErrorCode.TunnelAdapterNameConflict, "More than one adapter carries the tunnel name, so the right one cannot be identified.");
                }

                // A single match that is not yet up keeps the loop polling until the deadline.
                if (matches.Count == 1 && matches[0].IsUp)
                {
                    return matches[0].Id;
                }

                Thread.Sleep(_options.Timeouts.TunnelReadinessPollInterval);
            }

            // The seconds are truncated, so a 12.9 s timeout is reported as 12.
            throw new TunnelException(ErrorCode.TunnelReadinessTimedOut, string.Format(CultureInfo.InvariantCulture,
                "The tunnel adapter did not appear within {0} seconds. {1}", (int)_options.Timeouts.TunnelReadiness.TotalSeconds, Trailing()));
        }

        private string BuildStartupDiagnosis(ILaunchedProcess process)
        {
            // The exit code may be unavailable, in which case the message says "unknown" instead
            // of a number.
            int? code = process.ExitCode;
            return string.Format(CultureInfo.InvariantCulture,"The tunnel engine exited during startup with code {0}. {1}",
                code.HasValue ? code.Value.ToString(CultureInfo.InvariantCulture) : "unknown",
                Trailing());
        }

        private string Trailing()
        {
            lock (_gate)
            {
                if (_recentOutput.Count == 0)
                {
                    return "It produced no output.";
                }
                // For example, the buffered lines "a" and "b" give "Last output: a | b".
                return "Last output: " + string.Join(" | ", _recentOutput.ToArray());
            }
        }

        private void OnOutput(object sender, ProcessOutputEventArgs e)
        {
            // Null events and empty lines are dropped and never take a buffer slot.
            if (e == null || string.IsNullOrEmpty(e.Line))
            {
                return;
            }

            // One line per engine log line; trimmed so a long line cannot
            // balloon the retained output.
            lock (_gate)
            {
                // Once 8 lines are held, the oldest is evicted first, so the ninth line pushes out
                // the first.
                if (_recentOutput.Count >= 8)
                {
                    _recentOutput.RemoveAt(0);
                }
                // A 250-character line is kept as its first 200 characters.
                _recentOutput.Add(e.Line.Length <= 200 ? e.Line : e.Line.Substring(0, 200));
            }
        }
    }

    /// <summary>A failure of the tunnel engine, carrying a stable error code.</summary>
    [Serializable]
    public class TunnelException : Exception
    {
        /// <summary>
        /// Every constructor that takes no code sets Code to TunnelFailed.
        /// </summary>
        public TunnelException()
        {
            Code = ErrorCode.TunnelFailed;
        }

        public TunnelException(String message) : base(message)
        {
            Code = ErrorCode.TunnelFailed;
        }

        public TunnelException(String message, Exception innerException) : base(message, innerException)
        {
            Code = ErrorCode.TunnelFailed;
        }

        /// <summary>
        /// This is the constructor the supervisor uses for each failure it raises, so each path
        /// reports its own ErrorCode.
        /// </summary>
        public TunnelException(ErrorCode code, String message) : base(message)
        {
            Code = code;
        }

        /// <summary>
        /// Code is not read from the serialization info, so a deserialized instance reports
        /// TunnelFailed.
        /// </summary>
        protected TunnelException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
            Code = ErrorCode.TunnelFailed;
        }

        /// <summary>
        /// The stable error code for this condition.
        /// </summary>
        public ErrorCode Code { get; private set; }
    }
}
