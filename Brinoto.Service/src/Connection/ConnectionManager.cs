using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Core.Profiles;
using Brinoto.Diagnostics.Logging;
using Brinoto.Engines;
using Brinoto.Engines.SingBox;
using Brinoto.Platform;
using Brinoto.Platform.Network;
using Brinoto.Service.Engines;
using Brinoto.Service.Network;

namespace Brinoto.Service.Connection
{
    /// <summary>
    /// The owner of everything that makes Brinoto connected and everything that puts it back.
    ///
    /// One manager exists for the whole service and it is the only place that starts a connection,
    /// changes one, or removes one. The engine lifecycle, the recovery system, the network
    /// transaction machinery and the tunnel are the plumbing underneath; this is the decision.
    ///
    /// The engine is listening locally before the routes point at it, because a TUN off-ramp with
    /// nothing behind it blackholes the machine. The routes go in through a single transaction
    /// that can give all of them back. Traffic is verified once, over the real path, before the
    /// attempt is called a success. And the whole thing is abortable at any point by a disconnect
    /// or a shutdown.
    ///
    /// The methods below never branch on "are we connecting or reconnecting" — they take a
    /// <see cref="ConnectionAttempt"/>, and the fence decides whether that attempt is still the
    /// one that gets to act.
    /// </summary>
    public sealed class ConnectionManager : IDisposable
    {
        // How long the server is given to answer a direct check after a failed attempt.
        private static readonly TimeSpan ServerProbeTimeout = TimeSpan.FromSeconds(4);

        private readonly AttemptFence _fence = new AttemptFence();
        private readonly ServiceMetrics _metrics = new ServiceMetrics();

        // Serialises the entry points that change the state of the world: connect, the
        // monitor-driven reconnect, disconnect and shutdown. Phase-setting itself is ordinary
        // locking; this gate is what stops two whole attempts from interleaving their route
        // transactions against one recovery journal.
        private readonly SemaphoreSlim _lifecycle = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards every mutable field below. A lock statement can never be held across an await, so
        /// this orders single reads and writes only; whole operations are ordered by _lifecycle.
        /// </summary>
        private readonly object _stateGate = new object();

        private readonly EngineSupervisor _engine;
        private readonly TunnelSupervisor _tunnel;
        private readonly NetworkTransactionCoordinator _coordinator;
        private readonly RecoveryManager _recovery;
        private readonly IUnderlayReader _underlay;
        private readonly BootstrapResolver _resolver;
        private readonly IConnectivityProbe _probe;
        private readonly ResolverSelector _resolvers;
        private readonly PreflightCoordinator _preflight;
        private readonly ReconnectCoordinator _reconnect;
        private readonly RuntimeHealthMonitor _health;
        private readonly ConnectionOptions _options;
        private readonly ITrafficCounterReader _traffic;
        private readonly ILatencyProbe _latency;
        private readonly IServerReachabilityProbe _serverProbe;
        private readonly Func<Profile, SubscriptionStanding> _standingOf;
        private readonly Logger _log;

        private ConnectionPhase _phase = ConnectionPhase.Disconnected;
        private Profile _profile;
        private string _transactionId;
        private NetworkInterfaceId _tunnelInterface;
        private CancellationTokenSource _inFlight;
        private AttemptMetrics _attemptMetrics;
        private DateTime? _connectedSince;
        private TimeSpan? _lastAttemptDuration;
        private TrafficCounters _trafficBaseline;
        private TimeSpan? _serverLatency;
        private Timer _latencyTimer;
        private string _latencyAttemptId;
        private ErrorCode _lastFailure;
        private bool _userWantsDisconnect;
        private bool _establishedSinceRequest;
        private Profile _reconnectProfile;
        private CompatibilityPolicy _reconnectPolicy;
        private DateTime? _requestStartedUtc;
        private ProblemKind _lastProblem = ProblemKind.None;
        private ConnectionPhase? _lastFailureStage;
        private bool? _proxyCarriedTraffic;
        private IPAddress _probeAddress;
        private int _probePort;
        private bool _stopping;
        private bool _disposed;

        private ConnectionFacts _facts = new ConnectionFacts();
        private ConnectionSnapshot _snapshot = ConnectionSnapshot.Disconnected();
        private readonly List<AnnouncementKind> _announcements = new List<AnnouncementKind>();
        private string _lastDetail = string.Empty;
        /// <summary>
        /// MinValue means no network change has been made yet, which switches the settling-window
        /// filter off.
        /// </summary>
        private TimeSpan _networkMutatedAt = TimeSpan.MinValue;

        public ConnectionManager(
            EngineSupervisor engine,
            TunnelSupervisor tunnel,
            NetworkTransactionCoordinator coordinator,
            RecoveryManager recovery,
            IUnderlayReader underlay,
            BootstrapResolver resolver,
            IConnectivityProbe probe,
            ConnectionOptions options,
            Logger log,
            IOsInformation os = null,
            Func<bool> networkAvailable = null,
            Func<double> jitter = null,
            ITrafficCounterReader traffic = null,
            ILatencyProbe latency = null,
            IResolverProbe resolverProbe = null,
            IServerReachabilityProbe serverProbe = null,
            Func<Profile, SubscriptionStanding> subscriptionStanding = null)
        {
            if (engine == null) throw new ArgumentNullException(nameof(engine));
            if (tunnel == null) throw new ArgumentNullException(nameof(tunnel));
            if (coordinator == null) throw new ArgumentNullException(nameof(coordinator));
            if (recovery == null) throw new ArgumentNullException(nameof(recovery));
            if (underlay == null) throw new ArgumentNullException(nameof(underlay));
            if (log == null) throw new ArgumentNullException(nameof(log));

            _engine = engine;
            _tunnel = tunnel;
            _coordinator = coordinator;
            _recovery = recovery;
            _underlay = underlay;
            _resolver = resolver ?? new BootstrapResolver();
            _probe = probe ?? new ConnectivityProbe();
            _options = options ?? new ConnectionOptions();
            _log = log.ForCategory("connection");
            _traffic = traffic ?? new WindowsTrafficCounterReader();
            _latency = latency ?? new TcpLatencyProbe();
            _serverProbe = serverProbe ?? new TcpServerReachabilityProbe();
            // Without a source of account standing, every failure is classified with the standing
            // unknown.
            _standingOf = subscriptionStanding ?? (_ =>  SubscriptionStanding.Unknown);
            _resolvers = new ResolverSelector(resolverProbe ?? new SocksResolverProbe(), _options, _log);
            _preflight = new PreflightCoordinator(underlay, _resolver, coordinator, os, _options, log);
            _reconnect = new ReconnectCoordinator(_options.Reconnect, _options.Clock, networkAvailable ?? DefaultNetworkAvailable, log, jitter);
            _reconnect.Due += OnReconnectDue;
            // The monitor reads the same facts as the connected invariant, through ReadFacts.
            _health = new RuntimeHealthMonitor(ReadFacts, _options.Timeouts, log);
            _health.Unhealthy += OnUnhealthy;
        }

        public event EventHandler<ConnectionSnapshot> StateChanged;
        public event EventHandler<Brinoto.Contracts.Messages.ConnectionProgressEvent> Progress;

        public ConnectionPhase Phase { get { lock (_stateGate) return _phase; } }

        public ConnectionSnapshot Snapshot
        {
            get
            {
                lock (_stateGate)
                {
                    // Measurements are refreshed on the stored snapshot itself, so the returned
                    // object carries the latest traffic and latency figures.
                    RefreshMeasurements(_snapshot);
                    return _snapshot;
                }
            }
        }

        public string ProfileId { get { lock (_stateGate) return _profile == null ? null : _profile.Id; } }

        public DateTime? RequestStartedUtc { get { lock (_stateGate) return _requestStartedUtc; } }

        public ReconnectCoordinator Reconnect { get { return _reconnect; } }
        public ServiceMetrics Metrics { get { return _metrics; } }
        public TimeSpan? LastAttemptDuration { get { lock (_stateGate) return _lastAttemptDuration; } }

        /// <summary>
        /// The connection request. Returns once the attempt has either reached a usable state or
        /// failed and been rolled back.
        ///
        /// Exclusion here is not optional: a start and a recovery release both rewrite the
        /// machine, and doing them at once is what strands the network.
        /// </summary>
        public Task<ConnectionResult> ConnectAsync(Profile profile, CompatibilityPolicy policy, CancellationToken cancellationToken)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));

            lock (_stateGate)
            {
                // These are the inputs OnReconnectDue reads. They are set before the gate is
                // awaited, so a later automatic retry uses this profile and policy.
                _userWantsDisconnect = false;
                // Becomes true only once this request reaches a connected phase, and is passed to
                // the reconnect coordinator as established.
                _establishedSinceRequest = false;
                _reconnectProfile = profile;
                _reconnectPolicy = policy;
                _requestStartedUtc = DateTime.UtcNow;
            }
            _reconnect.Reset();

            // The caller's token bounds the wait for the gate and is also linked into the
            // attempt's own cancellation scope.
            return RunExclusiveAsync(() => ConnectCoreAsync(profile, policy, AttemptTrigger.UserRequest, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Disconnect. Always tears down every subsystem that was started, in reverse order, and
        /// checks afterwards that nothing was left behind.
        ///
        /// Cancelling the attempt in flight comes first and outside the lifecycle gate, because
        /// that is what lets the running start unwind and release it. Only then does this take
        /// the gate and tear down what is actually left.
        /// </summary>
        public Task<ConnectionResult> DisconnectAsync(CancellationToken cancellationToken)
        {
            lock (_stateGate)
            {
                _userWantsDisconnect = true;
                _reconnectProfile = null;
            }
            _reconnect.Cancel();

            var cancelling = new StepTimer(_options.Clock);
            // Records only whether a running attempt was signalled; it is used only for the timing
            // log.
            bool interrupted = CancelInFlight();
            cancelling.Mark("signal");

            // Passed None so that a caller's cancellation cannot abandon a requested teardown. The
            // wait for the gate is still bounded by the disconnect timeout and can come back
            // refused.
            return RunExclusiveAsync(async () =>
            {
                cancelling.Mark("attemptUnwound");
                var result = await DisconnectCoreAsync(AnnouncementKind.None).ConfigureAwait(false);
                if (interrupted)
                {
                    _log.Information("A cancel finished", new LogField("timing", cancelling.Summarise()));
                }
                return result;
            }, CancellationToken.None);
        }

        /// <summary>
        /// The network under the connection has changed.
        ///
        /// A change that arrives inside the settling window after our own network mutation is
        /// ignored; any other change beneath a live connection triggers a rebuild.
        /// </summary>
        /// <remarks>
        /// Deliberately NOT exclusive: this is called from the network monitor's callback and must
        /// return instantly. The rebuild runs on the thread pool.
        /// </remarks>
        public void NotifyEnvironmentChanged(AnnouncementKind reason)
        {
            lock (_stateGate)
            {
                if (_disposed || _stopping) return;
                // Any reason, not only a returning network, is passed on as NetworkAppeared while
                // nothing usable stands.
                if (!ConnectionPhases.IsUsable(_phase))
                {
                    // Nothing is being destroyed, so a return of connectivity is an invitation and
                    // nothing more.
                    _reconnect.NetworkAppeared();
                    return;
                }

                // The change was ours and inside its window.
                if (reason == AnnouncementKind.RebuildingAfterNetworkChange && _networkMutatedAt != TimeSpan.MinValue && _options.Clock.Elapsed - _networkMutatedAt < _options.Timeouts.OwnNetworkChangeSettling)
                {
                    _log.Information("A network change arrived inside Brinoto's own settling window and was not treated as the world moving", new LogField("sinceMutationMs", (int)(_options.Clock.Elapsed - _networkMutatedAt).TotalMilliseconds));
                    return;
                }
            }

            _log.Information("The environment changed beneath a live connection", new LogField("reason", reason));

            // Deliberately straight out of a callback: the notification has to return immediately
            // so the monitor can go back to listening.
            Task.Run(() => RebuildAsync(reason));
        }

        public async Task ShutdownAsync()
        {
            lock (_stateGate)
            {
                // A second call returns at once, so a Dispose that follows a shutdown does not
                // tear down twice.
                if (_stopping) return;
                _stopping = true;
                _userWantsDisconnect = true;
                _reconnectProfile = null;
            }

            _log.Information("Connection manager shutting down");
            // These are stopped while _stopping is already set, so a late callback from the
            // reconnect timer, the health monitor or the latency timer returns without acting.
            _reconnect.Cancel();
            _health.Stop();
            StopLatencyRefresh();
            CancelInFlight();

            // Bounded, because an uninstall waits on this and a teardown that cannot finish must
            // still let the process go. The journal survives it, so the next start finishes.
            using (var budget = new CancellationTokenSource(_options.Timeouts.ShutdownBudget))
            {
                try
                {
                    var teardown = RunExclusiveAsync(() => DisconnectCoreAsync(AnnouncementKind.None), CancellationToken.None);
                    // On timeout this returns without cancelling the teardown. The teardown keeps
                    // running and holds the gate until it finishes.
                    var finished = await Task.WhenAny(teardown, Task.Delay(_options.Timeouts.ShutdownBudget, budget.Token)).ConfigureAwait(false);
                    if (!ReferenceEquals(finished, teardown))
                    {
                        _log.Warning("Shutdown teardown did not finish inside its budget; the journal carries the rest to the next start");
                    }
                }
                catch (Exception e)
                {
                    _log.Error("The connection could not be torn down cleanly during shutdown", new LogField("detail", e.Message));
                }
            }
        }

        public void Dispose()
        {
            lock (_stateGate)
            {
                if (_disposed) return;
                _disposed = true;
            }

            // Tearing the machine down here is what makes an exiting service take a connection
            // with it instead of leaving every application pointed at a proxy nobody is serving.
            try { ShutdownAsync().GetAwaiter().GetResult(); }
            catch (Exception e) { _log.Error("Shutdown threw while disposing", new LogField("detail", e.Message)); }

            _reconnect.Due -= OnReconnectDue;
            _health.Unhealthy -= OnUnhealthy;
            _reconnect.Dispose();
            _health.Dispose();
            // Once the gate is disposed, a later RunExclusiveAsync ends in ObjectDisposedException
            // and is refused with RecoveryBlocked instead of waiting.
            _lifecycle.Dispose();
            StateChanged = null;
            Progress = null;
        }

        /// <summary>
        /// One change to the world at a time, and the answer says so explicitly.
        ///
        /// The wait for the gate is bounded: a second writer that cannot get in within the
        /// disconnect timeout is refused with an answer rather than left waiting.
        /// </summary>
        private async Task<ConnectionResult> RunExclusiveAsync(Func<Task<ConnectionResult>> work, CancellationToken cancellationToken)
        {
            bool entered;
            try
            {
                // One timeout serves every writer, so a connect waiting behind a long teardown is
                // also refused after the disconnect timeout.
                entered = await _lifecycle.WaitAsync(_options.Timeouts.Disconnect, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return Refuse(ErrorCode.OperationCancelled, "The request was cancelled before it started.");
            }
            catch (ObjectDisposedException)
            {
                return Refuse(ErrorCode.RecoveryBlocked, "The service is shutting down.");
            }
            if (!entered)
            {
                return Refuse(ErrorCode.ConnectionFailed, "Another connection operation is already running.");
            }

            try { return await work().ConfigureAwait(false); }
            catch (OperationCanceledException) { return await FailAsync(ErrorCode.OperationCancelled, "The operation was cancelled.").ConfigureAwait(false); }
            finally { _lifecycle.Release(); }
        }

        private bool CancelInFlight()
        {
            CancellationTokenSource scope;
            lock (_stateGate) scope = _inFlight;
            if (scope == null) return false;
            try { scope.Cancel(); return true; }
            // The attempt finished and the scope was disposed between the read and the cancel.
            catch (ObjectDisposedException) { return false; }
        }

        private async Task<ConnectionResult> ConnectCoreAsync(Profile profile, CompatibilityPolicy policy, AttemptTrigger trigger, CancellationToken cancellationToken)
        {
            lock (_stateGate)
            {
                if (_stopping) return Refuse(ErrorCode.RecoveryBlocked, "The service is shutting down.");
                if (ConnectionPhases.IsUsable(_phase) && _profile != null && string.Equals(_profile.Id, profile.Id, StringComparison.Ordinal))
                {
                    // Asking to connect to the profile that is already connected is not an error
                    // and must not rebuild anything: it would drop the user for no reason.
                    return new ConnectionResult(_snapshot);
                }
            }

            // Only a different profile reaches this point, because the same one returned above.
            // The teardown runs inside the gate the caller already holds. A SemaphoreSlim is not
            // re-entrant, so this calls DisconnectCoreAsync directly and not DisconnectAsync.
            if (ConnectionPhases.IsUsable(Phase))
            {
                // Switching profiles is a deliberate user action: tear the old machine down first.
                _log.Information("Replacing the current connection with a different profile");
                await DisconnectCoreAsync(AnnouncementKind.None).ConfigureAwait(false);
            }

            var attempt = new ConnectionAttempt(profile.Id, trigger);
            attempt.ReconnectOrdinal = _reconnect.Attempt;
            // Makes this attempt the current one. Reports and phase changes from any earlier
            // attempt are refused from here on.
            var superseded = _fence.Begin(attempt);
            if (superseded != null)
            {
                _log.Information("A previous attempt was superseded", new LogField("previous", superseded.Id), new LogField("current", attempt.Id));
            }

            var metrics = new AttemptMetrics(_options.Clock);
            metrics.Begin();

            using (var scope = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                lock (_stateGate)
                {
                    // Published so that DisconnectAsync and ShutdownAsync can cancel this attempt
                    // without taking the gate.
                    _inFlight = scope;
                    _attemptMetrics = metrics;
                    // Announcements and facts belong to a single attempt. Without this reset,
                    // whatever the previous attempt left would appear in this attempt's snapshots.
                    _announcements.Clear();
                    _facts = new ConnectionFacts();
                }
                _metrics.RecordAttempt();

                try { return await RunPipelineAsync(attempt, profile, policy, metrics, scope.Token).ConfigureAwait(false); }
                finally
                {
                    // Cleared before the using block disposes the scope. A CancelInFlight that
                    // read it just before disposal still ends in the handled
                    // ObjectDisposedException.
                    lock (_stateGate) _inFlight = null;
                    // The finally runs for success, failure and superseded returns alike, so every
                    // exit ends the fence entry.
                    metrics.Complete();
                    _fence.End(attempt);
                }
            }
        }

        private async Task<ConnectionResult> RunPipelineAsync(ConnectionAttempt attempt, Profile profile, CompatibilityPolicy policy, AttemptMetrics metrics, CancellationToken cancellationToken)
        {
            // AdvanceAsync returns null when the phase was entered. Anything else is the final
            // answer for this attempt: either the current snapshot for a superseded attempt, or a
            // failure that has already been torn down.
            if ((await AdvanceAsync(attempt, ConnectionPhase.Preparing, metrics).ConfigureAwait(false)) is ConnectionResult result) return result;

            lock (_stateGate)
            {
                // Reset only once Preparing has been entered, so a superseded start leaves the
                // previous failure and its explanation in place.
                _profile = profile;
                _lastFailure = ErrorCode.None;
                _lastDetail = string.Empty;
                _lastProblem = ProblemKind.None;
                _lastFailureStage = null;
                _proxyCarriedTraffic = null;
                // Cleared so that a failure before the preflight resolves the server is never
                // probed against the previous profile's address.
                _probeAddress = null;
                _probePort = 0;
            }

            // A previous session that was stopped rather than disconnected may still be standing:
            // an unreleased transaction, a tunnel or an engine nobody asked for. The machine is
            // prepared here, where its own ownership is not in question.
            await SelfHealAsync(cancellationToken).ConfigureAwait(false);
            // The release inside the self-heal does not observe cancellation, so a disconnect that
            // arrived meanwhile is only noticed here.
            cancellationToken.ThrowIfCancellationRequested();

            if ((await AdvanceAsync(attempt, ConnectionPhase.Preflighting, metrics).ConfigureAwait(false)) is ConnectionResult preflightPhase) return preflightPhase;
            var steps = new StepTimer(_options.Clock);
            var engineAdapter = _engine.Engine;
            var preflight = await _preflight.RunAsync(profile, engineAdapter, policy, cancellationToken).ConfigureAwait(false);
            // A conflict that traces to our own leftover tunnel is released and the preflight run
            // again; any other refusal stands.
            if (!preflight.CanProceed && preflight.FailureCode == ErrorCode.TransactionConflict && await ReleaseOurOwnLeftoverAsync().ConfigureAwait(false))
            {
                preflight = await _preflight.RunAsync(profile, engineAdapter, policy, cancellationToken).ConfigureAwait(false);
            }
            if (!preflight.CanProceed)
            {
                return await FailAsync(preflight.FailureCode, preflight.Detail).ConfigureAwait(false);
            }
            steps.Mark("preflight");
            RememberProbeTarget(profile, preflight);
            lock (_stateGate) _facts.ProfileValidated = true;

            if ((await AdvanceAsync(attempt, ConnectionPhase.StartingEngine, metrics).ConfigureAwait(false)) is ConnectionResult startingEnginePhase) return startingEnginePhase;

            // Engine before the TUN, and the TUN before the routes. A route installed before the
            // engine is listening would blackhole the machine even though the tunnel "came up".
            const SubsystemKind engineKind = SubsystemKind.Engine;
            Report(attempt, engineKind, SubsystemState.Starting);
            // Uses the underlay snapshot the preflight took, when it has one. A null dial address
            // passes no address to the engine.
            var dialAddress = TunnelRoutePlanner.ChooseDialAddress(preflight.ServerAddresses, preflight.Underlay ?? _underlay.Read());
            var start = _engine.Start(profile, policy, cancellationToken, dialAddress == null ? null : dialAddress.Canonical);
            if (!start.Succeeded)
            {
                Report(attempt, engineKind, SubsystemState.Failed);
                // A failure that carries no error object is reported as a start timeout.
                return await FailAsync(start.Error == null ? ErrorCode.EngineStartTimeout : start.Error.Code,
                                                          start.Error == null ? "The engine did not start." : start.Error.TechnicalDetail).ConfigureAwait(false);
            }
            Report(attempt, engineKind, SubsystemState.Healthy);
            steps.Mark("engineStart");

            // A successful start is not enough: without a local port there is nothing for the
            // tunnel to forward to.
            if (!(start.Status.SocksPort is int proxyPort))
            {
                return await FailAsync(ErrorCode.ProtocolEngineUnusable, "The engine started but reported no local listener.").ConfigureAwait(false);
            }

            // The local listener has to be proven before anything points routes at it.
            if ((await AdvanceAsync(attempt, ConnectionPhase.WaitingForEngine, metrics).ConfigureAwait(false)) is ConnectionResult waitingForEnginePhase) return waitingForEnginePhase;
            Report(attempt, SubsystemKind.LocalProxy, SubsystemState.Starting);
            if (!(await WaitForLocalProxyAsync(proxyPort, cancellationToken).ConfigureAwait(false)))
            {
                Report(attempt, SubsystemKind.LocalProxy, SubsystemState.Failed);
                return await FailAsync(ErrorCode.ProtocolEngineUnusable, "The engine's local listener never accepted a connection.").ConfigureAwait(false);
            }
            Report(attempt, SubsystemKind.LocalProxy, SubsystemState.Healthy);
            steps.Mark("socksReady");

            if ((await AdvanceAsync(attempt, ConnectionPhase.PreparingNetwork, metrics).ConfigureAwait(false)) is ConnectionResult preparingNetworkPhase) return preparingNetworkPhase;
            var underlay = preflight.Underlay ?? _underlay.Read();
            // Only an IPv4 default route is looked for. Without one, the attempt fails here,
            // before the tunnel or any route is set up.
            var preferred = underlay.PreferredDefaultRoute(Brinoto.Core.Network.AddressFamily.Ipv4);
            if (preferred == null)
            {
                return await FailAsync(ErrorCode.UnderlayUnavailable, "This computer has no route to the internet.").ConfigureAwait(false);
            }

            var election = await _resolvers.SelectAsync(_options.DnsPreference.Current, underlay, preferred.InterfaceId, null, proxyPort, cancellationToken).ConfigureAwait(false);
            if (!election.Succeeded)
            {
                Report(attempt, SubsystemKind.Dns, SubsystemState.Failed);
                return await FailAsync(election.FailureCode, election.Detail).ConfigureAwait(false);
            }
            steps.Mark("resolverElection");
            ResolverPlan resolvers = election.Plan;
            if (resolvers.Decision == ResolverDecision.ThroughTunnel)
            {
                // Only the through-tunnel decision records that the proxy carried traffic.
                // Otherwise the evidence stays unknown rather than false.
                lock (_stateGate) _proxyCarriedTraffic = true;
            }

            // Exactly one DNS announcement is made per attempt, and an accepted leak takes
            // precedence over whether the host's resolvers are replaced.
            if (resolvers.LeakAccepted)
            {
                Announce(AnnouncementKind.NetworkDnsInUse);
            }
            else
            {
                Announce(resolvers.RequiresChange ? AnnouncementKind.ResolversReplaced : AnnouncementKind.ResolversKept);
            }
            lock (_stateGate) _facts.NetworkDnsAccepted = resolvers.LeakAccepted;

            if ((await AdvanceAsync(attempt, ConnectionPhase.StartingTunnel, metrics).ConfigureAwait(false)) is ConnectionResult startingTunnelPhase) return startingTunnelPhase;

            Report(attempt, SubsystemKind.Tunnel, SubsystemState.Starting);
            var tunnelSettings = new TunnelSettings { LocalProxyPort = proxyPort };
            NetworkInterfaceId tunnelInterface;
            try
            {
                // Only TunnelException becomes a failure here. A cancellation propagates to
                // RunExclusiveAsync, which fails the attempt and tears it down.
                tunnelInterface = _tunnel.Start(tunnelSettings, cancellationToken);
            }
            catch (TunnelException e)
            {
                Report(attempt, SubsystemKind.Tunnel, SubsystemState.Failed);
                return await FailAsync(e.Code, e.Message).ConfigureAwait(false);
            }
            lock (_stateGate)
            {
                _tunnelInterface = tunnelInterface;
                // Every later read is reported against a baseline rather than against whatever
                // happened before this attempt began.
                try { _trafficBaseline = _traffic.Read(tunnelInterface); }
                // An unreadable baseline stays null, and the counters are then reported whole.
                catch (Exception e) when (!(e is OperationCanceledException)) { _trafficBaseline = null; }
            }
            Report(attempt, SubsystemKind.Tunnel, SubsystemState.Healthy);

            var request = new TunnelPlanRequest(underlay, tunnelInterface, NetworkAddress.Parse(TunnelSettings.DefaultIpv4Address))
            {
                EngineRunsOnHost = true,
                Ipv6Policy = Ipv6TunnelPolicy.NativeTunnelOrBypass,
                Resolvers = resolvers,
            };
            foreach (var server in preflight.ServerAddresses) request.ServerAddresses.Add(server);

            var planned = TunnelRoutePlanner.Build(request);
            if (!planned.Succeeded)
            {
                // The IPv6 outcome is recorded even when planning fails, so the failure snapshot
                // can say what was decided.
                lock (_stateGate) _facts.Ipv6 = planned.Ipv6;
                return await FailAsync(planned.FailureCode, planned.Detail).ConfigureAwait(false);
            }
            if (planned.Ipv6 == Ipv6Outcome.BypassPreserved)
            {
                Announce(AnnouncementKind.Ipv6Bypassed);
            }
            lock (_stateGate)
            {
                _facts.Ipv6 = planned.Ipv6;
                // The server bypass is known to be planned only after Build has succeeded.
                _facts.ServerBypassValid = true;
            }

            if ((await AdvanceAsync(attempt, ConnectionPhase.ConfiguringRoutes, metrics).ConfigureAwait(false)) is ConnectionResult configuringRoutesPhase) return configuringRoutesPhase;
            Report(attempt, SubsystemKind.Routes, SubsystemState.Starting);

            // The steps are announced one at a time, as the transaction actually reaches them,
            // and each is only claimed while the attempt is still the one doing the claiming.
            var verdictHolder = new ConnectivityVerdict[1];
            // One-element holders written by the transaction callbacks and read after ExecuteAsync
            // returns. verdictHolder[0] stays null when verification never ran, and that null is
            // later counted as failed verification.
            var phaseRefused = new bool[1];
            planned.Plan.StepStarted = stepId =>
            {
                // Only steps whose id begins with "dns." move the attempt into ConfiguringDns. Every
                // other step leaves the phase unchanged.
                if (stepId == null || !stepId.StartsWith("dns.", StringComparison.Ordinal)) return;
                if (SetPhase(attempt, ConnectionPhase.ConfiguringDns, metrics) == PhaseChange.Refused)
                {
                    // Remembered so that the verification callback rolls the transaction back
                    // instead of committing it.
                    phaseRefused[0] = true;
                    return;
                }
                Report(attempt, SubsystemKind.Routes, SubsystemState.Healthy);
                Report(attempt, SubsystemKind.Dns, SubsystemState.Starting);
            };
            planned.Plan.Verification = async token =>
            {
                // A refused phase change means the connection was superseded or shut down while
                // the transaction was applying. Returning `false` makes the coordinator roll back
                // instead of committing a step the manager has decided not to keep.
                if (phaseRefused[0] || SetPhase(attempt, ConnectionPhase.Verifying, metrics) != PhaseChange.Applied)
                {
                    _log.Error("The connection could not enter Verifying, so the transaction will be rolled back", new LogField("attempt", attempt.Id), new LogField("phase", Phase));
                    return false;
                }
                Report(attempt, SubsystemKind.Routes, SubsystemState.Healthy);
                Report(attempt, SubsystemKind.Dns, SubsystemState.Healthy);
                Report(attempt, SubsystemKind.Verification, SubsystemState.Starting);
                var probeStarted = _options.Clock.Elapsed;
                steps.Mark("applyNetwork");
                _log.Information("Connectivity verification starting", new LogField("attempt", attempt.Id));
                var probeVerdict = await _probe.RunAsync(_options.TunnelVerification, token).ConfigureAwait(false);
                verdictHolder[0] = probeVerdict;
                steps.Mark("verifyTraffic");
                _log.Information("Connectivity verification finished", new LogField("attempt", attempt.Id), new LogField("probeMs", (int)(_options.Clock.Elapsed - probeStarted).TotalMilliseconds), new LogField("verdict", probeVerdict.Summarise()), new LogField("probes", probeVerdict.SummariseTiming()));
                return probeVerdict.IsOnline;
            };

            TransactionResult transaction = await _coordinator.ExecuteAsync(planned.Plan, cancellationToken).ConfigureAwait(false);
            lock (_stateGate)
            {
                // The id is kept even when the transaction did not commit. The teardown in
                // FailAsync then hands it to recovery for release.
                _transactionId = transaction.TransactionId;
                // Starts the settling window that NotifyEnvironmentChanged measures against. A
                // RebuildingAfterNetworkChange report shortly after this is taken as the echo of our own
                // changes.
                _networkMutatedAt = _options.Clock.Elapsed;
            }

            // A conflict is announced even when the transaction went on to commit.
            if (transaction.HadConflict)
            {
                Announce(AnnouncementKind.ExternalSettingPreserved);
            }
            if (transaction.State != TransactionState.Committed)
            {
                Report(attempt, SubsystemKind.Routes, SubsystemState.Failed);
                // A transaction that failed without its own code is still failed with a specific
                // one.
                return await FailAsync(transaction.FailureCode == ErrorCode.None ? ErrorCode.NetworkTransactionFailed : transaction.FailureCode, transaction.Detail).ConfigureAwait(false);
            }

            // The connectivity verdict was obtained inside the transaction, after the routes were
            // applied and before commit — so "traffic is flowing" was demonstrated against the
            // routes that were actually planted.
            ConnectivityVerdict verdict = verdictHolder[0];
            lock (_stateGate)
            {
                _facts.Routes = SubsystemState.Healthy;
                _facts.Dns = SubsystemState.Healthy;
                _facts.TransactionCommitted = true;
                // A null verdict means verification never ran, and that counts as failed.
                _facts.Verification = verdict != null && verdict.IsOnline ? SubsystemState.Healthy : SubsystemState.Failed;
            }

            // The state is derived from the facts at the end instead of asserted.
            ConnectionVerdict shared = ConnectedInvariant.Evaluate(ReadFacts());
            // The invariant's phase is the one entered below, and SetPhase also writes its failure
            // code into the last failure.
            if (shared.Phase == ConnectionPhase.Failed)
            {
                return await FailAsync(shared.FailureCode, "The connected invariant was not satisfied: " + string.Join(", ", new List<string>(shared.UnmetConditions).ToArray())).ConfigureAwait(false);
            }

            // Completed before the outcome is recorded, so Total covers the attempt up to traffic
            // verification.
            metrics.Complete();
            lock (_stateGate)
            {
                // Set before SetPhase so that the snapshot built there already carries the connect
                // time and the attempt duration.
                _connectedSince = DateTime.UtcNow;
                _lastAttemptDuration = metrics.Total;
            }
            _metrics.RecordOutcome(true, metrics.Total);
            var connected = SetPhase(attempt, shared.Phase, metrics, shared);
            if (connected != PhaseChange.Applied)
            {
                // The fence no longer names this attempt. Nothing is torn down here, and the
                // current snapshot is returned.
                if (connected == PhaseChange.Superseded) return new ConnectionResult(Snapshot);
                return await FailAsync(ErrorCode.ConnectedInvariantViolated, string.Format(CultureInfo.InvariantCulture, "Traffic was verified but the connection could not enter {0}.", shared.Phase)).ConfigureAwait(false);
            }
            // From here on, a failure is passed to the reconnect coordinator as following an
            // established connection.
            lock (_stateGate) _establishedSinceRequest = true;
            // The backoff starts over after a success.
            _reconnect.Reset();
            _health.Start();
            BeginLatencyMeasurement(attempt, profile);
            steps.Mark("settle");
            _log.Information("Connected", new LogField("attempt", attempt.Id), new LogField("transaction", transaction.TransactionId), new LogField("phase", shared.Phase), new LogField("timing", metrics.Summarise()), new LogField("steps", steps.Summarise()));
            return new ConnectionResult(Snapshot);
        }

        /// <summary>
        /// Stops everything that was started, in reverse order, and verifies afterwards that the
        /// machine really is back where it started.
        ///
        /// <para>
        /// Everything here is a no-op against a subsystem that was never started, so the same
        /// method serves a user disconnect, a shutdown, a failed attempt's rollback, and a rebuild.
        /// <paramref name="terminal"/> is the phase entered once the machine is proven clean.
        /// </para>
        /// </summary>
        private async Task<ConnectionResult> DisconnectCoreAsync(AnnouncementKind reason, ConnectionPhase terminal = ConnectionPhase.Disconnected)
        {
            var teardown = new StepTimer(_options.Clock);
            _health.Stop();
            StopLatencyRefresh();
            teardown.Mark("monitors");
            ConnectionPhase phase = Phase;
            // Read before anything is stopped. Afterwards the tunnel reports Stopped either way,
            // and only this value says whether an adapter is expected to vanish.
            bool ownedAdapter = _tunnel.GetStatus().State != TunnelState.Stopped;
            if (phase == ConnectionPhase.Disconnected && _tunnel.GetStatus().State == TunnelState.Stopped)
            {
                // Already disconnected and no tunnel running: there is nothing to tear down.
                return new ConnectionResult(Snapshot);
            }

            // The attempt fence has to happen first: any late report from a step that carried on
            // regardless must be refused rather than allowed to mark a machine connected that is
            // in the middle of being taken apart.
            _fence.Clear();
            // Refusal here is logged rather than acted on: the teardown still has to run to
            // completion.
            if (SetPhase(null, ConnectionPhase.Disconnecting, null) == PhaseChange.Refused)
            {
                _log.Error("A teardown could not enter Disconnecting and is continuing anyway", new LogField("from", phase));
            }
            bool released = true;
            ErrorCode failureBeforeRelease;
            string detailBeforeRelease;
            string transactionId;
            // Kept so that, if our own recovery later proves the failed release wrong, the failure
            // shown before the release can be put back.
            lock (_stateGate)
            {
                failureBeforeRelease = _lastFailure;
                detailBeforeRelease = _lastDetail;
                transactionId = _transactionId;
            }
            if (transactionId != null)
            {
                if (SetPhase(null, ConnectionPhase.Recovering, null) == PhaseChange.Refused)
                {
                    _log.Error("A teardown could not enter Recovering and is continuing anyway",
                        new LogField("from", Phase));
                }
                var releaseStarted = _options.Clock.Elapsed;
                // Not cancellable, so a teardown is never cut short in the middle of a release.
                var outcome = await _recovery.ReleaseAsync(transactionId, CancellationToken.None).ConfigureAwait(false);
                teardown.Mark("journalRelease");
                _metrics.RecordRecovery(_options.Clock.Elapsed - releaseStarted);
                if (outcome.Conflicts > 0)
                {
                    Announce(AnnouncementKind.ExternalSettingPreserved);
                }
                // A conflict is not a failure to stop. Only a release that did not succeed makes
                // the session no longer verifiably clean, and that is decided below.
                if (!outcome.Succeeded)
                {
                    released = false;
                    lock (_stateGate)
                    {
                        _lastFailure = outcome.FailureCode;
                        _lastDetail = outcome.Detail;
                    }
                }
            }
            // This reverses the start order: the tunnel that forwards into the engine is stopped
            // before the engine.
            _tunnel.Stop();
            teardown.Mark("tunnelStop");
            _engine.Stop();
            teardown.Mark("engineStop");

            // Only when this service owns an adapter: a disconnect that never brought one up has
            // nothing to wait for.
            if (ownedAdapter)
            {
                await WaitForAdapterRemovalAsync(CancellationToken.None).ConfigureAwait(false);
                teardown.Mark("adapterGone");
            }

            // Cleared before verification so that snapshots from here on no longer report the old
            // profile, adapter, traffic or latency.
            lock (_stateGate)
            {
                _profile = null;
                _transactionId = null;
                _tunnelInterface = null;
                _connectedSince = null;
                _trafficBaseline = null;
                _serverLatency = null;
                _latencyAttemptId = null;
                _facts = new ConnectionFacts();
            }
            // Announce the reason before the verification check: a disconnect that could not
            // verify cleanly still tells the user *why* the connection went away.
            if (reason != AnnouncementKind.None)
            {
                Announce(reason);
            }

            var verified = VerifyCleanup(released, ownedAdapter);
            teardown.Mark("verifyCleanup");
            // RecoveryNeeded answers true when the journal cannot be checked, so an unprovable
            // cleanup still gets a recovery pass.
            if (!verified.Clean && RecoveryNeeded())
            {
                _log.Warning("A disconnect could not prove the machine clean; running recovery before deciding", new LogField("remaining", verified.Detail));
                await RecoverQuietlyAsync().ConfigureAwait(false);
                // All three must hold: the release had failed, nothing blocks further changes, and
                // recovery reports itself complete.
                if (!released && _coordinator.BlockedBy == ErrorCode.None && _coordinator.RecoveryComplete)
                {
                    // Our own recovery putting everything back refutes the failed release, so the
                    // failure shown before the release is restored.
                    released = true;
                    lock (_stateGate)
                    {
                        _lastFailure = failureBeforeRelease;
                        _lastDetail = detailBeforeRelease;
                    }
                }
                // Checked again with the possibly restored release flag. The adapter list, engine
                // and tunnel are all re-read.
                verified = VerifyCleanup(released, ownedAdapter);
                teardown.Mark("recovery");
            }
            if (!verified.Clean)
            {
                // A verification failure is a recovery state, not a disconnected one: reporting
                // "Disconnected" while network changes are still in force would be wrong.
                lock (_stateGate)
                {
                    _lastFailure = ErrorCode.DisconnectCleanupIncomplete;
                    _lastDetail = verified.Detail;
                }
                _log.Error("A disconnect finished with Brinoto network state still in force", new LogField("from", phase), new LogField("remaining", verified.Detail), new LogField("timing", teardown.Summarise()));
                Announce(AnnouncementKind.RecoveryRequired);
                if (SetPhase(null, ConnectionPhase.RecoveryRequired, null) == PhaseChange.Refused)
                {
                    _log.Error("The connection could not enter RecoveryRequired", new LogField("from", Phase));
                }
                return new ConnectionResult(Snapshot) { Detail = verified.Detail };
            }

            // A refused terminal phase is logged inside SetPhase and otherwise ignored here.
            SetPhase(null, terminal, null);
            _log.Information("Torn down", new LogField("from", phase), new LogField("to", terminal), new LogField("timing", teardown.Summarise()));
            return new ConnectionResult(Snapshot);
        }

        /// <summary>
        /// Releases a tunnel from an earlier session that is still running, so that a conflict it
        /// causes does not refuse the new connection. Returns whether anything was released.
        /// </summary>
        private async Task<bool> ReleaseOurOwnLeftoverAsync()
        {
            // Only a running tunnel counts as our own leftover; anything else the preflight
            // objects to is left to refuse.
            if (_tunnel.GetStatus().State == TunnelState.Stopped) return false;
            _log.Warning("A tunnel from an earlier session is still standing; releasing it before connecting");
            // Ends in the default Disconnected terminal, inside the gate the caller already holds.
            await DisconnectCoreAsync(AnnouncementKind.None).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Prepares the machine for a new connection by settling what a previous session left
        /// behind: an unreleased transaction, a running tunnel, a running protocol engine, a
        /// tunnel adapter still closing, and a journal that needs recovery.
        ///
        /// Best-effort by design: whatever refuses is still refused afterwards by the ordinary
        /// machinery.
        /// </summary>
        private async Task SelfHealAsync(CancellationToken cancellationToken)
        {
            var timing = new StepTimer(_options.Clock);
            var actions = new List<string>();

            // Our own unfinished release first, while its transaction identity is intact.
            string unresolved;
            // Cleared whether or not the release succeeded. Whatever it left behind is then picked
            // up by the journal recovery below.
            lock (_stateGate) unresolved = _transactionId;
            if (unresolved != null)
            {
                var released = await _recovery.ReleaseAsync(unresolved, CancellationToken.None).ConfigureAwait(false);
                lock (_stateGate) _transactionId = null;
                actions.Add(released.Succeeded ? "released an earlier session's network changes" : "could not fully release an earlier session's network changes");
            }

            if (_tunnel.GetStatus().State != TunnelState.Stopped)
            {
                _tunnel.Stop();
                actions.Add("stopped a tunnel that was still running");
            }
            // Only a Running engine is stopped; an engine in any other state is left as it is.
            if (_engine.GetStatus().State == EngineRunState.Running)
            {
                _engine.Stop();
                actions.Add("stopped a protocol engine that was still running");
            }
            timing.Mark("ownLeftovers");

            // Unlike the release above, this wait honours cancellation, so a disconnect during it
            // surfaces as an OperationCanceledException.
            var waited = await WaitForAdapterRemovalAsync(cancellationToken).ConfigureAwait(false);
            if (waited == AdapterWait.WentAway) actions.Add("waited for a closing tunnel adapter to disappear");
            else if (waited == AdapterWait.StillPresent) actions.Add("a tunnel adapter carrying the Brinoto name is still present");
            timing.Mark("adapter");

            if (RecoveryNeeded()) actions.Add(await RecoverQuietlyAsync().ConfigureAwait(false));
            timing.Mark("journal");

            if (actions.Count > 0)
            {
                // One log line accounting for every step.
                _log.Information("The machine was prepared for a new connection", new LogField("actions", string.Join("; ", actions.ToArray())), new LogField("timing", timing.Summarise()));
            }
        }

        /// <summary>Whether the journal holds anything that could be put back.</summary>
        private bool RecoveryNeeded()
        {
            try { return _recovery.NeedsAttention(); }
            catch (Exception e)
            {
                _log.Warning("Whether recovery was needed could not be determined", new LogField("detail", e.Message));
                // Unknown is answered as needed, so a journal that cannot be checked still gets a
                // recovery pass.
                return true;
            }
        }

        /// <summary>Runs recovery and describes the outcome without escalating it to an error.</summary>
        private async Task<string> RecoverQuietlyAsync()
        {
            RecoveryReport report;
            try { report = await _recovery.RunAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Brinoto.Platform.Journal.JournalException e)
            {
                _log.Error("Recovery before a connection could not read the network state journal", new LogField("code", e.Code));
                return "the network state journal could not be read";
            }
            _log.Information("Recovery before a connection finished", new LogField("restored", report.StepsRestored), new LogField("conflicts", report.Conflicts), new LogField("unresolved", report.Unresolved), new LogField("changesAllowed", report.SafeToProceed), new LogField("code", report.FailureCode));
            // Example: 3 restored, 1 conflict, 0 unresolved and changes allowed read "recovery put
            // back 3 setting(s), left 1 alone, could not resolve 0".
            return string.Format(CultureInfo.InvariantCulture, "recovery put back {0} setting(s), left {1} alone, could not resolve {2}{3}", report.StepsRestored, report.Conflicts, report.Unresolved, report.SafeToProceed ? string.Empty : "; network changes are still blocked");
        }

        /// <summary>
        /// Once the tunnel is stopped, waits a bounded time for adapters carrying the Brinoto
        /// name to disappear, and says whether one was seen and went away or is still present.
        /// </summary>
        private async Task<AdapterWait> WaitForAdapterRemovalAsync(CancellationToken cancellationToken)
        {
            // While the tunnel still runs, its adapter is expected to stay. No wait happens, and
            // NonePresent is returned without counting.
            if (_tunnel.GetStatus().State != TunnelState.Stopped) return AdapterWait.NonePresent;

            var waited = Stopwatch.StartNew();
            bool sawOne = false;
            while (true)
            {
                int brinoto = CountBrinotoAdapters();
                // Zero and -1 both end the wait, but only a zero after at least one sighting
                // counts as WentAway. Counts 1, 1, 0 give WentAway. A 1 followed by -1 gives
                // NonePresent, because an unreadable list proves nothing either way.
                if (brinoto <= 0)
                {
                    if (sawOne && brinoto == 0)
                    {
                        _log.Information("A closing tunnel adapter disappeared", new LogField("waitedMs", (int)waited.ElapsedMilliseconds));
                    }
                    return sawOne && brinoto == 0 ? AdapterWait.WentAway : AdapterWait.NonePresent;
                }
                sawOne = true;
                // The deadline is checked only after a count above zero, so the wait can overrun
                // AdapterRemoval by up to one poll interval.
                if (waited.Elapsed >= _options.Timeouts.AdapterRemoval)
                {
                    _log.Warning("A tunnel adapter carrying the Brinoto name is still present", new LogField("waitedMs", (int)waited.ElapsedMilliseconds), new LogField("count", brinoto));
                    return AdapterWait.StillPresent;
                }
                await Task.Delay(_options.Timeouts.AdapterRemovalPollInterval, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>The number of host adapters carrying the Brinoto name, or -1 when they cannot be read.</summary>
        private int CountBrinotoAdapters()
        {
            try
            {
                int count = 0;
                foreach (var adapter in _underlay.Read().Interfaces)
                {
                    if (adapter.IsBrinotoTunnel) count++;
                }
                return count;
            }
            catch (Exception e)
            {
                _log.Warning("The network interfaces could not be read", new LogField("detail", e.Message));
                return -1;
            }
        }

        private enum AdapterWait { NonePresent, WentAway, StillPresent }

        /// <summary>
        /// Whether the machine is demonstrably how it was before we got involved.
        /// </summary>
        private struct CleanupVerification
        {
            public bool Clean;
            public string Detail;
        }

        /// <summary>
        /// States only what can be checked, and never claims more than the checks showed: an
        /// adapter that cannot be enumerated is reported as such rather than as gone.
        /// </summary>
        private CleanupVerification VerifyCleanup(bool released, bool ownedAdapter)
        {
            var remaining = new List<string>();
            if (!released)
            {
                remaining.Add("network changes could not be put back");
            }
            // Adapters are expected gone only when this teardown owned one. A disconnect that
            // never brought one up does not look for them.
            if (ownedAdapter)
            {
                // Counted rather than checked singular, so that more than one leftover adapter is
                // reported as such.
                try
                {
                    int count = 0;
                    foreach (var adapter in _underlay.Read().Interfaces)
                    {
                        if (adapter.IsBrinotoTunnel) count++;
                    }
                    if (count > 0)
                    {
                        remaining.Add(count == 1 ? "a tunnel adapter is still present" : count + " tunnel adapters are still present");
                    }
                }
                catch (Exception e)
                {
                    remaining.Add("the adapter list could not be read");
                    _log.Warning("Cleanup verification could not read the network interfaces", new LogField("detail", e.Message));
                }
            }
            // Any engine state other than Running counts as stopped.
            if (_engine.GetStatus().State == EngineRunState.Running)
            {
                remaining.Add("the protocol engine is still running");
            }
            // Any tunnel state other than Stopped is reported as still running.
            if (_tunnel.GetStatus().State != TunnelState.Stopped)
            {
                remaining.Add("the tunnel process is still running");
            }
            // Example: a failed release and two adapters give "network changes could not be put
            // back, 2 tunnel adapters are still present". When nothing remains, the result is
            // Clean with an empty detail.
            return new CleanupVerification
            {
                Clean = remaining.Count == 0,
                Detail = string.Join(", ", remaining.ToArray()),
            };
        }

        /// <summary>
        /// Drops the connection because the environment changed or a monitor concluded it can no
        /// longer stand, and leaves the decision whether to come back to the reconnect
        /// coordinator. Runs on no particular thread; the teardown takes the lifecycle gate.
        /// </summary>
        private async Task RebuildAsync(AnnouncementKind reason)
        {
            Profile profile;
            lock (_stateGate)
            {
                profile = _profile;
                // A null profile means there is nothing to rebuild, and a user disconnect or a
                // shutdown always wins over a rebuild.
                if (_disposed || _stopping || _userWantsDisconnect || profile == null) return;
            }

            // Entered before the teardown so the snapshot shows a rebuild rather than a plain
            // disconnect. If the transition is not legal from the current phase, nothing is torn
            // down here.
            if (SetPhase(null, ConnectionPhase.Reconnecting, null) != PhaseChange.Applied)
            {
                _log.Error("A rebuild was abandoned because the connection could not enter Reconnecting", new LogField("from", Phase));
                return;
            }
            Announce(reason);

            if (!_options.AutomaticReconnect)
            {
                // With automatic reconnect off, the reason is still announced and the teardown
                // ends in Disconnected rather than Failed.
                await RunExclusiveAsync(() => DisconnectCoreAsync(reason), CancellationToken.None).ConfigureAwait(false);
                _log.Information("Automatic reconnect is off; staying disconnected");
                return;
            }

            // The teardown below ends in Failed, and the reconnect coordinator needs a cause to
            // weigh. When no failure was recorded, the lost interface is assumed, so the decision
            // always has a code.
            lock (_stateGate) { if (_lastFailure == ErrorCode.None) _lastFailure = ErrorCode.RequiredInterfaceUnavailable; }
            await RunExclusiveAsync(() => DisconnectCoreAsync(reason, ConnectionPhase.Failed), CancellationToken.None).ConfigureAwait(false);
            ErrorCode cause;
            lock (_stateGate)
            {
                // Checked again after the teardown. A disconnect or shutdown that arrived while it
                // ran has already withdrawn the wish to come back, and no retry may be considered
                // for it.
                if (_userWantsDisconnect || _stopping || _disposed) return;
                cause = _lastFailure == ErrorCode.None ? ErrorCode.RequiredInterfaceUnavailable : _lastFailure;
            }

            // Passed as established because a rebuild only starts from a usable connection, so
            // this failure always follows a working session.
            var verdict = _reconnect.Consider(cause, true);
            if (verdict != null && (verdict.Decision == ReconnectDecision.Retry || verdict.Decision == ReconnectDecision.WaitForNetwork))
            {
                // The teardown above ended in Failed. Moving back to Reconnecting shows that a
                // retry is scheduled or is waiting for a network. A refused change here is only
                // logged inside SetPhase.
                SetPhase(null, ConnectionPhase.Reconnecting, null);
            }
        }

        /// <summary>
        /// The coordinator's verdict, acted on.
        ///
        /// Fires on a timer thread, so the attempt is handed to the thread pool and run through
        /// the same exclusive path as every other change.
        /// </summary>
        private void OnReconnectDue(object sender, ReconnectDueEventArgs e)
        {
            Profile profile;
            CompatibilityPolicy policy;
            lock (_stateGate)
            {
                profile = _reconnectProfile;
                policy = _reconnectPolicy;
                if (_disposed || _stopping || _userWantsDisconnect) return;
            }
            // No remembered profile means the user disconnected or never connected, so nothing is
            // retried.
            if (profile == null) return;

            _metrics.RecordReconnect();
            Task.Run(async () =>
            {
                try
                {
                    // The lifecycle gate is not re-entrant and this thread holds none, so it
                    // cannot deadlock, and a rebuild already in flight is never raced.
                    await RunExclusiveAsync(() => ConnectCoreAsync(profile, policy, AttemptTrigger.Reconnect, CancellationToken.None), CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception err)
                {
                    // Never an unobserved task exception: a reconnect that goes wrong should cost
                    // a log line.
                    _log.Error("A reconnect attempt threw", new LogField("detail", err.Message));
                }
            });
        }

        private void OnUnhealthy(object sender, HealthEventArgs e)
        {
            // Only a critical health failure triggers a rebuild.
            if (e == null || e.Trigger != HealthTrigger.Critical) return;

            lock (_stateGate)
            {
                if (_disposed || _stopping || _userWantsDisconnect) return;
                // Only a live connection is worth rebuilding.
                if (!ConnectionPhases.IsUsable(_phase)) return;
            }

            _log.Warning("A live connection lost something it depends on; rebuilding");
            // Reported as RebuildingAfterNetworkChange. The settling window in NotifyEnvironmentChanged is not
            // consulted on this path.
            Task.Run(() => RebuildAsync(AnnouncementKind.RebuildingAfterNetworkChange));
        }

        // ------------------------------------------------------------------ bookkeeping

        private enum SubsystemKind { Engine, LocalProxy, Tunnel, Routes, Dns, Verification }

        private void Report(ConnectionAttempt attempt, SubsystemKind kind, SubsystemState state)
        {
            if (!_fence.IsCurrent(attempt)) return; // a superseded attempt must not mark anything up
            lock (_stateGate)
            {
                switch (kind)
                {
                    case SubsystemKind.Engine: _facts.Engine = state; break;
                    case SubsystemKind.LocalProxy: _facts.LocalProxy = state; break;
                    case SubsystemKind.Tunnel: _facts.Tunnel = state; break;
                    case SubsystemKind.Routes: _facts.Routes = state; break;
                    case SubsystemKind.Dns: _facts.Dns = state; break;
                    default: _facts.Verification = state; break;
                }
            }
        }

        /// <summary>
        /// A copy of the connection facts, used by the health monitor and the connected invariant.
        ///
        /// While the connection is usable, the engine and the tunnel adapter are re-read from the
        /// machine rather than remembered.
        /// </summary>
        private ConnectionFacts ReadFacts()
        {
            ConnectionFacts copy;
            lock (_stateGate)
            {
                copy = new ConnectionFacts
                {
                    ProfileValidated = _facts.ProfileValidated,
                    Engine = _facts.Engine,
                    LocalProxy = _facts.LocalProxy,
                    Tunnel = _facts.Tunnel,
                    Routes = _facts.Routes,
                    Dns = _facts.Dns,
                    ServerBypassValid = _facts.ServerBypassValid,
                    Ipv6 = _facts.Ipv6,
                    Verification = _facts.Verification,
                    TransactionCommitted = _facts.TransactionCommitted,
                    NetworkDnsAccepted = _facts.NetworkDnsAccepted,
                };
                // Outside a usable phase, the remembered facts are returned as they stand. The
                // live re-read below runs outside the lock.
                if (!ConnectionPhases.IsUsable(_phase)) return copy;
            }

            // An engine that has exited and a tunnel adapter that is gone are exactly the facts
            // the invariant has to be able to see.
            var engine = _engine.GetStatus();
            copy.Engine = engine.State == EngineRunState.Running ? SubsystemState.Healthy : SubsystemState.Failed;
            // Only the adapter's presence is checked here; the tunnel process itself is not
            // consulted.
            copy.Tunnel = _tunnel.IsAdapterStillPresent() ? SubsystemState.Healthy : SubsystemState.Failed;
            return copy;
        }

        private async Task<ConnectionResult> AdvanceAsync(ConnectionAttempt attempt, ConnectionPhase phase, AttemptMetrics metrics)
        {
            // Read before the change so the failure message names where the refused transition
            // started.
            var before = Phase;
            var result = SetPhase(attempt, phase, metrics);
            if (result == PhaseChange.Applied) return null;
            if (result == PhaseChange.Superseded) return new ConnectionResult(Snapshot);
            return await FailAsync(ErrorCode.ConnectedInvariantViolated, string.Format(CultureInfo.InvariantCulture, "The connection could not enter {0} from {1}.", phase, before)).ConfigureAwait(false);
        }

        private enum PhaseChange { Applied, Superseded, Refused }

        /// <summary>
        /// Applies a phase change.
        ///
        /// <paramref name="attempt"/> null means the change is not owned by any attempt — a user
        /// disconnect, a shutdown — and is not checked against the fence.
        /// </summary>
        private PhaseChange SetPhase(ConnectionAttempt attempt, ConnectionPhase phase, AttemptMetrics metrics, ConnectionVerdict verdict = null)
        {
            ConnectionSnapshot snapshot;
            lock (_stateGate)
            {
                // The fence is checked before legality. A superseded attempt is therefore reported
                // as Superseded even when its transition would also be illegal.
                if (attempt != null && !_fence.IsCurrent(attempt))
                {
                    _log.Information("A state change from a superseded attempt was ignored", new LogField("attempt", attempt.Id), new LogField("phase", phase));
                    return PhaseChange.Superseded;
                }
                if (!ConnectionPhases.IsLegal(_phase, phase))
                {
                    _log.Error("An illegal connection transition was refused", new LogField("from", _phase), new LogField("to", phase));
                    return PhaseChange.Refused;
                }
                _phase = phase;
                // Only a final verdict overwrites the last failure; ordinary phase changes keep
                // it.
                if (verdict != null) _lastFailure = verdict.FailureCode;
                snapshot = BuildSnapshot(attempt, verdict);
                _snapshot = snapshot;
            }

            // Events are raised after the lock is released, so a slow or blocking subscriber never
            // holds _stateGate. Subscriber exceptions are logged and swallowed.
            if (metrics != null) metrics.EnterStage(phase);
            RaiseProgress(attempt, phase);
            RaiseStateChanged(snapshot);
            return PhaseChange.Applied;
        }

        private ConnectionSnapshot BuildSnapshot(ConnectionAttempt attempt, ConnectionVerdict verdict)
        {
            // A change that no attempt owns keeps the previous attempt id, so teardown snapshots
            // still name the attempt they ended.
            var snapshot = new ConnectionSnapshot(_phase, attempt == null ? _snapshot.AttemptId : attempt.Id, _profile == null ? null : _profile.Id, _facts, _lastFailure, verdict == null ? null : verdict.Degradations, _announcements, verdict == null ? null : verdict.UnmetConditions);
            snapshot.ConnectedSinceUtc = _connectedSince;
            snapshot.LastAttemptDuration = _lastAttemptDuration;
            snapshot.Problem = _lastProblem;
            snapshot.FailureStage = _lastFailureStage;
            RefreshMeasurements(snapshot);
            return snapshot;
        }

        private void RefreshMeasurements(ConnectionSnapshot snapshot)
        {
            // A latency figure is about the server this attempt is talking to: a number measured
            // for another attempt is not shown.
            snapshot.Latency = string.Equals(snapshot.AttemptId, _latencyAttemptId, StringComparison.Ordinal) ? _serverLatency : null;
            ApplyTraffic(snapshot);
        }

        private void ApplyTraffic(ConnectionSnapshot snapshot)
        {
            // Both callers hold _stateGate while this runs. A null interface means no tunnel is
            // up, and the byte counts are left untouched.
            var adapter = _tunnelInterface;
            if (adapter == null) return;
            TrafficCounters current;
            try { current = _traffic.Read(adapter); }
            // A read that fails must not turn into a failure of the thing being described.
            catch (Exception e) when (!(e is OperationCanceledException)) { return; }
            if (current == null) return;
            var delta = current.Since(_trafficBaseline);
            snapshot.BytesSent = delta.BytesSent;
            snapshot.BytesReceived = delta.BytesReceived;
        }

        private void BeginLatencyMeasurement(ConnectionAttempt attempt, Profile profile)
        {
            // One measurement is taken straight away and then repeated on the timer. The stop only
            // replaces a timer left from an earlier connection.
            MeasureLatencyOnce(attempt, profile);
            StopLatencyRefresh();
            var interval = _options.Timeouts.LatencyRefreshInterval;
            // A zero or negative interval switches off the repeats, but the first measurement is
            // still taken.
            if (interval <= TimeSpan.Zero) return;
            var timer = new Timer(_ =>
            {
                // Checked on every tick because the timer can fire after shutdown has begun but
                // before it is disposed.
                if (_disposed || _stopping) return;
                MeasureLatencyOnce(attempt, profile);
            }, null, interval, interval);
            lock (_stateGate) _latencyTimer = timer;
        }

        private void StopLatencyRefresh()
        {
            Timer existing;
            lock (_stateGate)
            {
                existing = _latencyTimer;
                _latencyTimer = null;
            }
            if (existing != null) existing.Dispose();
        }

        private void MeasureLatencyOnce(ConnectionAttempt attempt, Profile profile)
        {
            // On a thread-pool thread, so the measurement can never hold up the caller.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                LatencySample sample;
                try
                {
                    // Blocking is acceptable because this runs on a pool thread of its own. The
                    // probe is bounded by the health-probe timeout.
                    sample = _latency.MeasureAsync(profile.Endpoint.Host, profile.Endpoint.Port, _options.Timeouts.HealthProbe, CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception) { return; } // a measurement that cannot be taken is not a defect
                if (!sample.Succeeded) return;
                lock (_stateGate)
                {
                    _serverLatency = sample.RoundTrip;
                    // Stored together with the attempt id. RefreshMeasurements shows the figure
                    // only for that attempt, so a late result from an earlier attempt is hidden.
                    _latencyAttemptId = attempt.Id;
                }
            });
        }

        private void Announce(AnnouncementKind kind)
        {
            if (kind == AnnouncementKind.None) return;
            lock (_stateGate)
            {
                // Each kind appears once, in the order it was first announced.
                if (!_announcements.Contains(kind)) _announcements.Add(kind);
            }
        }

        private async Task<ConnectionResult> FailAsync(ErrorCode code, string detail)
        {
            Profile profile;
            FailureEvidence evidence;
            lock (_stateGate)
            {
                _lastFailure = code;
                _lastDetail = detail ?? string.Empty;
                // Captured before the teardown below changes the phase, so the stage is where the
                // attempt actually stopped.
                _lastFailureStage = _phase;
                profile = _profile;

                // What said no is recorded at the moment it is known, before the teardown. The
                // probe and the classification are applied to it later.
                evidence = new FailureEvidence
                {
                    Code = code,
                    Stage = _phase,
                    ServerProbe = ServerProbeOutcome.Unknown,
                    ProxyCarriedTraffic = _proxyCarriedTraffic,
                };
            }
            evidence.Subscription = StandingOf(profile);
            var problem = ProblemClassifier.Classify(evidence);
            lock (_stateGate) _lastProblem = problem;

            _log.Warning("The connection attempt failed", new LogField("code", code), new LogField("stage", evidence.Stage), new LogField("problem", problem), new LogField("detail", detail));
            // Succeeded stays false so a cancelled connect can never count as a success.
            _metrics.RecordOutcome(false,TimeSpan.Zero);

            // Ends in Failed rather than Disconnected, so the snapshot keeps the failure visible.
            await DisconnectCoreAsync(AnnouncementKind.None, ConnectionPhase.Failed).ConfigureAwait(false);

            // The reconnect coordinator decides whether the failure is retried.
            bool rescheduled = false;
            if (_options.AutomaticReconnect)
            {
                bool established;
                lock (_stateGate) established = _establishedSinceRequest;
                // Established stays false until this request has connected once. This lets the
                // coordinator tell a first-connect failure from a drop after a working session.
                var verdict = _reconnect.Consider(code, established);
                rescheduled = verdict != null && (verdict.Decision == ReconnectDecision.Retry || verdict.Decision == ReconnectDecision.WaitForNetwork);
                if (rescheduled)
                {
                    // Shown as Reconnecting while a retry waits.
                    SetPhase(null, ConnectionPhase.Reconnecting, null);
                }
            }

            // This runs *after* the teardown and the reconnect decision deliberately: it spends a
            // round trip across the network, and probing with the tunnel up would test the path
            // that just failed.
            if (!rescheduled) await ExplainFinalFailureAsync(evidence).ConfigureAwait(false);

            return new ConnectionResult(Snapshot) { Detail = detail ?? string.Empty };
        }

        /// <summary>
        /// Asks once whether the server answers directly, and reclassifies the failure with the
        /// answer.
        ///
        /// A cancellation, a missing elevation, or a failure a server answer cannot improve is
        /// not asked about.
        /// </summary>
        private async Task ExplainFinalFailureAsync(FailureEvidence evidence)
        {
            IPAddress address;
            int port;
            lock (_stateGate)
            {
                address = _probeAddress;
                port = _probePort;
            }
            if (address == null) return;
            if (evidence.Code == ErrorCode.OperationCancelled || evidence.Code == ErrorCode.ElevationRequired) return;
            if (!ProblemClassifier.BenefitsFromServerProbe(evidence.Code)) return;

            try
            {
                evidence.ServerProbe = await _serverProbe.ProbeAsync(address, port, ServerProbeTimeout, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _log.Warning("The server could not be checked directly", new LogField("detail", e.Message));
                return;
            }

            var problem = ProblemClassifier.Classify(evidence);
            ConnectionSnapshot published = null;
            lock (_stateGate)
            {
                _lastProblem = problem;
                // Only while it is still the same failure being explained: a connect that has
                // already been tried again names something else, and this would mislabel it.
                if (_lastFailure == evidence.Code && _snapshot.Failure == evidence.Code)
                {
                    _snapshot.Problem = problem;
                    published = _snapshot;
                }
            }
            _log.Information("The failure was examined", new LogField("code", evidence.Code), new LogField("serverCheck", evidence.ServerProbe), new LogField("proxyCarriedTraffic", evidence.ProxyCarriedTraffic), new LogField("subscription", evidence.Subscription), new LogField("problem", problem));
            // Published outside the lock, and only when the snapshot still describes this failure.
            if (published != null) RaiseStateChanged(published);
        }

        /// <summary>
        /// Remembers where the server is, once the preflight has resolved it: the first literal
        /// address, preferring IPv4, and the profile's port.
        /// </summary>
        private void RememberProbeTarget(Profile profile, PreflightReport preflight)
        {
            IPAddress literal = null;
            foreach (var candidate in preflight.ServerAddresses)
            {
                IPAddress parsed;
                if (!IPAddress.TryParse(candidate.Canonical, out parsed)) continue;
                literal = parsed;
                if (parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) break;
            }
            lock (_stateGate)
            {
                _probeAddress = literal;
                // The port is always the profile's endpoint port, whichever address was chosen.
                _probePort = profile.Endpoint.Port;
            }
        }

        private SubscriptionStanding StandingOf(Profile profile)
        {
            if (profile == null) return SubscriptionStanding.Unknown;
            try { return _standingOf(profile); }
            catch (Exception e)
            {
                _log.Warning("The subscription's account standing could not be read", new LogField("detail", e.Message));
                return SubscriptionStanding.Unknown;
            }
        }

        private ConnectionResult Refuse(ErrorCode code, string detail)
        {
            _log.Warning("A connection request was refused", new LogField("code", code), new LogField("detail", detail));
            return new ConnectionResult(Snapshot) { Detail = detail };
        }

        /// <summary>
        /// Polls the engine's local listener until it accepts a connection or the readiness
        /// timeout passes.
        /// </summary>
        private async Task<bool> WaitForLocalProxyAsync(int port, CancellationToken cancellationToken)
        {
            var waited = Stopwatch.StartNew();
            // Each check can take up to one poll interval and is followed by a delay of the same
            // length. With a 5 s readiness and a 250 ms poll, a listener that refuses at once is
            // checked about 20 times; one whose probe runs out each time, about 10.
            while (waited.Elapsed < _options.Timeouts.LocalProxyReadiness)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (await _probe.IsLocalPortOpenAsync(port, _options.Timeouts.LocalProxyPollInterval, cancellationToken).ConfigureAwait(false))
                {
                    return true;
                }
                await Task.Delay(_options.Timeouts.LocalProxyPollInterval, cancellationToken).ConfigureAwait(false);
            }
            return false;
        }

        private static bool DefaultNetworkAvailable()
        {
            // An exception from the availability check reads as no network.
            try { return NetworkInterface.GetIsNetworkAvailable(); }
            catch (Exception) { return false; }
        }

        private void RaiseProgress(ConnectionAttempt attempt, ConnectionPhase phase)
        {
            var handler = Progress;
            if (handler == null) return;
            var progress = new Brinoto.Contracts.Messages.ConnectionProgressEvent
            {
                AttemptId = attempt == null ? null : attempt.Id,
                Stage = Brinoto.Service.Ipc.ConnectionStatusMapper.ToState(phase),
                StageName = phase.ToString(),
                Progress = ProgressOf(phase),
                AtUtc = DateTime.UtcNow,
            };
            try { handler(this, progress); }
            catch (Exception e) { _log.Warning("A progress subscriber threw", new LogField("detail", e.Message)); }
        }

        private void RaiseStateChanged(ConnectionSnapshot snapshot)
        {
            var handler = StateChanged;
            if (handler == null) return;
            try { handler(this, snapshot); }
            catch (Exception e) { _log.Warning("A state subscriber threw", new LogField("detail", e.Message)); }
        }

        private static double ProgressOf(ConnectionPhase phase)
        {
            // The values rise in the order the pipeline enters its phases. Every other phase, such
            // as Disconnecting, Failed or Reconnecting, reports 0.
            switch (phase)
            {
                case ConnectionPhase.Preparing: return 0.05;
                case ConnectionPhase.Preflighting: return 0.15;
                case ConnectionPhase.StartingEngine: return 0.30;
                case ConnectionPhase.WaitingForEngine: return 0.40;
                case ConnectionPhase.PreparingNetwork: return 0.50;
                case ConnectionPhase.StartingTunnel: return 0.65;
                case ConnectionPhase.ConfiguringRoutes: return 0.75;
                case ConnectionPhase.ConfiguringDns: return 0.85;
                case ConnectionPhase.Verifying: return 0.95;
                case ConnectionPhase.Connected:
                case ConnectionPhase.Degraded:
                    return 1.0;
                default: return 0.0;
            }
        }

    }
}
