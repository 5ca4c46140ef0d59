/*
 * Builds and runs the service process. Start calls Compose, which creates the event hub, the
 * logger and its sinks, opens the network-state journal and runs recovery, loads the profile,
 * subscription and DNS stores, and builds the engine supervisor, the connection manager and the
 * update coordinator. Compose then registers the request handlers in a dispatcher, and Start opens
 * the IPC server over it. The Use methods swap in substitute stores, probes, engine, provider and
 * roots, and they are refused once the server exists. Engine, connection, update and profile
 * events are published on the hub. Stop detaches and disposes everything, with the server first
 * and the journal and log sinks last.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Brinoto.Contracts;
using Brinoto.Contracts.Transport;
using Brinoto.Diagnostics.Logging;
using Brinoto.Engines;
using Brinoto.Engines.Xray;
using Brinoto.Platform;
using Brinoto.Platform.Journal;
using Brinoto.Platform.Network;
using Brinoto.Platform.Processes;
using Brinoto.Platform.Secrets;
using Brinoto.Platform.Storage;
using Brinoto.Platform.Subscriptions;
using Brinoto.Service.Engines;
using Brinoto.Service.Ipc;
using Brinoto.Service.Network;
using Brinoto.Service.Profiles;
using Brinoto.Service.Subscriptions;

namespace Brinoto.Service
{
    /// <summary>
    /// The composition of the service process: log file and event sinks, the event hub,
    /// the IPC server, and the dispatcher with every handler registered. Disposing it
    /// stops the server and releases the sinks.
    /// </summary>
    public sealed class ServiceHost : IDisposable
    {
        /// <summary>
        /// Name of the pipe the IPC server listens on. The constructor rejects null or empty.
        /// </summary>
        private readonly string _pipeName;
        private readonly IpcSecurityPolicy _policy;
        /// <summary>
        /// Captured when the host is constructed, not when Start runs, and handed to
        /// ServiceInfoHandler.
        /// </summary>
        private readonly DateTime _startedUtc = DateTime.UtcNow;
        /// <summary>
        /// Holds the constructor's extra sinks first, then the file, event and recent sinks that
        /// Compose appends. Stop disposes every entry, extra sinks included, and then empties the
        /// list.
        /// </summary>
        private readonly List<ILogSink> _sinks = new List<ILogSink>();
        /// <summary>
        /// Kept as a field as well as a sink because ConnectionDetailsHandler reads the recent
        /// entries from it.
        /// </summary>
        private readonly RecentLogSink _recent = new RecentLogSink();

        private EventHub? _hub;
        private IpcServer? _server;
        private Logger? _logger;
        private EngineSupervisor? _supervisor;
        private ProfileRegistry? _profiles;
        private SubscriptionService? _subscriptions;
        /// <summary>
        /// The EngineStartHandler callback writes this flag, and EngineStatusHandler and
        /// OnEngineStateChanged read it, possibly on other threads. Volatile makes each read see
        /// the latest write.
        /// </summary>
        private volatile bool _weakCipherPolicy;
        /// <summary>
        /// One cache shared by the list, remove, probe and measure profile handlers, so a
        /// measurement from one handler shows in the others.
        /// </summary>
        private readonly LatencyCache _latency = new LatencyCache();
        /// <summary>
        /// This and the other override fields stay null unless a Use method sets them before Start.
        /// Each creation step then falls back to its default with ??.
        /// </summary>
        private IProxyEngine? _engineOverride;
        private string? _engineRootOverride;
        private string? _journalRootOverride;
        private INetworkMutationProvider? _mutationOverride;
        /// <summary>
        /// Null when the run keeps no journal or the journal failed to open.
        /// CreateConnectionManager refuses to build without it.
        /// </summary>
        private FileJournalStore? _journal;
        private NetworkTransactionCoordinator? _coordinator;
        private RecoveryManager? _recovery;
        /// <summary>
        /// Null when recovery never ran or threw. NetworkStateStatusHandler reads it through a
        /// delegate, so it sees the value at request time.
        /// </summary>
        private RecoveryReport? _recoveryReport;
        private Brinoto.Service.Connection.TunnelSupervisor? _tunnel;
        /// <summary>
        /// Set only when the connection manager is built. Until then TunnelAdapterPresent reports
        /// false.
        /// </summary>
        private IUnderlayReader? _underlay;
        private Brinoto.Service.Connection.ConnectionManager? _connections;
        private WindowsNetworkChangeWatcher? _networkWatcher;
        private PushedPowerEventWatcher? _powerWatcher;
        private string? _stateRootOverride;
        private Brinoto.Service.Dns.DnsPreferenceRegistry? _dnsPreferences;
        private Brinoto.Service.Updates.UpdateCoordinator? _updates;
        private IProfileStore? _profileStoreOverride;
        private ISubscriptionStore? _subscriptionStoreOverride;
        private IDnsPreferenceStore? _dnsStoreOverride;
        private ISubscriptionFetcher? _fetcherOverride;
        private IProcessLauncher? _launcherOverride;
        private IUnderlayReader? _underlayOverride;
        private IConnectivityProbe? _connectivityOverride;
        private IResolverProbe? _resolverProbeOverride;
        private IServerReachabilityProbe? _serverProbeOverride;
        private ITrafficCounterReader? _trafficOverride;
        private ILatencyProbe? _latencyOverride;
        private IConnectionTester? _testerOverride;

        /// <summary>
        /// Uses a default pipe name and the default security policy, with no extra sinks.
        /// </summary>
        public ServiceHost()
            : this("Brinoto.Service", IpcSecurityPolicy.CreateDefault(), null)
        {
        }

        public ServiceHost(string pipeName, IpcSecurityPolicy policy, IList<ILogSink>? extraSinks)
        {
            // A null or empty name is rejected here, before any field is set.
            if (string.IsNullOrEmpty(pipeName))
            {
                throw new ArgumentException("A pipe name is required.", nameof(pipeName));
            }
            _pipeName = pipeName;
            // A null policy throws. A null extraSinks is allowed and simply adds nothing.
            _policy = policy ?? throw new ArgumentNullException(nameof(policy));
            if (extraSinks != null)
            {
                _sinks.AddRange(extraSinks);
            }
        }

        /// <summary>
        /// This and the properties below throw until Compose has assigned their field. Compose runs
        /// inside Start, so in practice they throw until Start.
        /// </summary>
        public Logger Logger => _logger ?? throw new InvalidOperationException("The host has not been started.");

        public EventHub Events => _hub ?? throw new InvalidOperationException("The host has not been started.");

        public ProfileRegistry Profiles =>
            _profiles ?? throw new InvalidOperationException("The host has not been started.");

        public Brinoto.Service.Dns.DnsPreferenceRegistry DnsPreferences =>
            _dnsPreferences ?? throw new InvalidOperationException("The host has not been started.");

        public SubscriptionService Subscriptions =>
            _subscriptions ?? throw new InvalidOperationException("The host has not been started.");

        public EngineSupervisor Supervisor =>
            _supervisor ?? throw new InvalidOperationException("The host has not been started.");

        /// <summary>
        /// Replaces the engine adapter and its root directory. Must be called before Start.
        /// </summary>
        public void UseEngine(IProxyEngine engine, string? engineRoot)
        {
            // The guard only checks _server, which Start sets at its end and Stop clears. After
            // Stop, the overrides can be changed again.
            if (_server != null)
            {
                throw new InvalidOperationException("The host is already started.");
            }
            // A null engineRoot keeps the default binary resolver. The root is read both by
            // CreateSupervisor and by CreateConnectionManager, for the tunnel's resolver.
            _engineOverride = engine;
            _engineRootOverride = engineRoot;
        }

        /// <summary>
        /// Replaces the journal root so a harness keeps its state outside the real data root.
        /// Must be called before Start.
        /// </summary>
        public void UseJournalRoot(string root)
        {
            if (_server != null)
            {
                throw new InvalidOperationException("The host is already started.");
            }
            // A root set here also opens the journal on a run without a file log, skips the
            // restricted-ACL requirement, and serves as the tunnel config directory when no state
            // root is set.
            _journalRootOverride = root;
        }

        /// <summary>
        /// Replaces the directory that holds the generated tunnel configuration.
        /// Must be called before Start.
        /// </summary>
        public void UseStateRoot(string root)
        {
            if (_server != null)
            {
                throw new InvalidOperationException("The host is already started.");
            }
            // For the tunnel configuration directory, this root wins over the journal root, which
            // wins over ServicePaths.StateDirectory.
            _stateRootOverride = root;
        }

        /// <summary>
        /// Unlike the properties above, these return null instead of throwing: the manager and
        /// tunnel exist only when the journal, coordinator and recovery manager were all set up.
        /// </summary>
        public Brinoto.Service.Connection.ConnectionManager? Connections => _connections;

        public Brinoto.Service.Connection.TunnelSupervisor? Tunnel => _tunnel;

        public void UseNetworkMutationProvider(INetworkMutationProvider provider)
        {
            if (_server != null)
            {
                throw new InvalidOperationException("The host is already started.");
            }
            // The provider is shared by the transaction coordinator and the recovery manager.
            // Without one, both get a WindowsNetworkMutationProvider.
            _mutationOverride = provider;
        }

        /// <summary>
        /// Replaces the profile, subscription and DNS stores and the subscription fetcher, so a
        /// harness keeps its servers outside the real data root. Must be called before Start.
        /// </summary>
        public void UseStores(IProfileStore profiles, ISubscriptionStore subscriptions, IDnsPreferenceStore dnsPreferences,
            ISubscriptionFetcher fetcher)
        {
            if (_server != null)
            {
                throw new InvalidOperationException("The host is already started.");
            }
            // Each override is used in place of the file-backed or in-memory choice, whatever
            // withFileLog says.
            _profileStoreOverride = profiles;
            _subscriptionStoreOverride = subscriptions;
            _dnsStoreOverride = dnsPreferences;
            _fetcherOverride = fetcher;
        }

        /// <summary>
        /// Replaces the machine-facing parts the engine and connection work reach: process launches,
        /// the interface list, the connectivity, resolver, server, traffic and latency probes, and
        /// the connection tester. Must be called before Start.
        /// </summary>
        public void UseMachine(IProcessLauncher launcher, IUnderlayReader underlay, IConnectivityProbe connectivity,
            IResolverProbe resolverProbe, IServerReachabilityProbe serverProbe, ITrafficCounterReader traffic,
            ILatencyProbe latency, IConnectionTester tester)
        {
            if (_server != null)
            {
                throw new InvalidOperationException("The host is already started.");
            }
            // The launcher feeds both the engine supervisor and the tunnel supervisor. The tester
            // goes to ConnectionTestHandler, and the other probes go to the connection manager.
            _launcherOverride = launcher;
            _underlayOverride = underlay;
            _connectivityOverride = connectivity;
            _resolverProbeOverride = resolverProbe;
            _serverProbeOverride = serverProbe;
            _trafficOverride = traffic;
            _latencyOverride = latency;
            _testerOverride = tester;
        }

        /// <summary>
        /// Null until the journal opens, and again after Stop.
        /// </summary>
        public NetworkTransactionCoordinator? Coordinator => _coordinator;

        public RecoveryReport? Recovery => _recoveryReport;

        /// <summary>
        /// Order matters: the journal is opened and recovery runs before the stores, the engine
        /// supervisor and the connection manager exist, so no network change can start before a
        /// crash's leftovers are settled. The connection manager needs the supervisor, the journal,
        /// the coordinator and the recovery manager, and reads the DNS registry from the stores, so
        /// it must come after all three steps.
        /// </summary>
        /// <param name="withFileLog">False for a run that owns no data root: no log file, journal,
        /// stored servers or updates.</param>
        /// <param name="waitForPipe">True to return only once the pipe accepts clients, as the
        /// service start does.</param>
        public void Start(bool withFileLog = true, bool waitForPipe = false)
        {
            // A second Start without a Stop in between throws here, before Compose rebuilds
            // anything.
            if (_server != null)
            {
                throw new InvalidOperationException("The host is already started.");
            }
            // Compose fills _hub and _logger, which the server constructor below receives.
            RequestDispatcher dispatcher = Compose(withFileLog);

            // The server is created last, after every handler exists, so no client request can
            // reach a half-built host. The last argument caps concurrent clients.
            _server = new IpcServer(_pipeName, dispatcher, _policy, _hub, _logger, IpcLimits.MaximumConcurrentConnections);
            _server.Start();
            // Waits at most 10 seconds. On timeout it only logs a warning: Start still returns
            // normally with the server already started.
            if (waitForPipe && !_server.WaitUntilListening(TimeSpan.FromSeconds(10)))
            {
                _logger.Warning("The IPC pipe did not come up in time", new LogField("pipe", _pipeName));
            }
        }

        /// <summary>
        /// Builds everything the pipe serves, up to the dispatcher with every handler registered;
        /// Start then opens the pipe over it.
        /// </summary>
        internal RequestDispatcher Compose(bool withFileLog)
        {
            // The hub must exist before the logger, because EventPublishingLogSink forwards log
            // entries to it.
            _hub = new EventHub();
            if (withFileLog)
            {
                // Only a run that owns the data root writes a log file, at
                // ServicePaths.ServiceLogPath. The 4 * 1024 * 1024 argument comes to 4,194,304.
                _sinks.Add(new RollingFileLogSink(ServicePaths.ServiceLogPath, 4 * 1024 * 1024, 3));
            }
            _sinks.Add(new EventPublishingLogSink(_hub));
            _sinks.Add(_recent);
            _logger = new Logger("service", _sinks);
            // Computed once, then both logged and passed to ServiceInfoHandler.
            string identity = DescribeCurrentIdentity();
            _logger.Information("Brinoto service host starting", new LogField("version", Assembly.GetExecutingAssembly().GetName().Version),
                new LogField("contract", ContractVersion.Display), new LogField("identity", identity));

            // A journal failure does not stop Compose: the later steps run, and the connection
            // manager step then declines to build.
            OpenJournalAndRecover(_logger, withFileLog);
            CreateStores(_logger, withFileLog);
            _supervisor = CreateSupervisor(_logger);
            // Subscribed before any handler exists, so no state change caused by an engine start
            // request goes unpublished.
            _supervisor.StateChanged += OnEngineStateChanged;
            // Needs _supervisor from the line above and _dnsPreferences from CreateStores.
            CreateConnectionManager(_logger, withFileLog);
            // Runs after the connection manager because the coordinator is given a delegate that
            // reads _connections. It sees null when no manager was built or after Stop.
            CreateUpdateCoordinator(_logger, withFileLog);

            // CreateStores always assigns _profiles, _subscriptions and _dnsPreferences, so the !
            // operators below hold. Handlers given lambdas read the fields at request time rather
            // than at composition.
            List<IRequestHandler> handlers = new List<IRequestHandler>
            {
                new PingHandler(),
                new ServiceInfoHandler(_startedUtc, identity),
                new StatusHandler(new IdleStatusSource()),
                new SubscriptionHandler(true),
                new SubscriptionHandler(false),
                new SnapshotHandler(NetworkSnapshotCollector.CreateDefault(), "Brinoto.Service"),
                new EngineStartHandler(_supervisor, _profiles!, weakCipherEnabled => _weakCipherPolicy = weakCipherEnabled),
                new EngineStopHandler(_supervisor),
                new EngineStatusHandler(_supervisor, () => _weakCipherPolicy),
                new NetworkStateStatusHandler(() => _coordinator, () => _recoveryReport),
                new NetworkRepairHandler(() => _recovery, () => CurrentPhase(), () => TunnelAdapterPresent(), _logger),
                new ConnectionStatusHandler(() => _connections),
                new ConnectionDetailsHandler(() => _connections, _recent),
                new ConnectionTestHandler(() => _connections, _testerOverride ?? new HttpConnectionTester(), _logger),
                new ProfilesListHandler(_profiles!, () => CurrentEngine(), _latency),
                new ProfilesPreviewHandler(_profiles!, () => CurrentEngine()),
                new ProfilesAddHandler(_profiles!, () => CurrentEngine()),
                new ProfilesRemoveHandler(_profiles!, _latency),
                new ProfilesRenameHandler(_profiles!),
                new ProfilesProbeHandler(_profiles!, new TcpLatencyProbe(), _latency),
                new ProfilesMeasureHandler(_profiles!, new TcpLatencyProbe(), _latency),
                new ProfilesScanHandler(),
                new ProfilesDescribeHandler(_profiles!, () => CurrentEngine()),
                new ProfilesUpdateHandler(_profiles!, () => ActiveProfileId(), () => CurrentEngine()),
                new ProfilesDuplicateHandler(_profiles!),
                new SubscriptionsListHandler(_subscriptions!),
                new SubscriptionsAddHandler(_subscriptions!, () => ActiveProfileId()),
                new SubscriptionsRemoveHandler(_subscriptions!, () => ActiveProfileId()),
                new SubscriptionsRefreshHandler(_subscriptions!, () => ActiveProfileId()),
                new DnsGetHandler(_dnsPreferences!),
                new DnsSetHandler(_dnsPreferences!),
                new UpdateStatusHandler(() => _updates),
                new UpdateCheckHandler(() => _updates),
                new UpdateActionHandler(() => _updates, UpdateActionHandler.UpdateAction.Download),
                new UpdateActionHandler(() => _updates, UpdateActionHandler.UpdateAction.Cancel),
                new UpdateActionHandler(() => _updates, UpdateActionHandler.UpdateAction.Install)
            };
            // Connect and disconnect are registered only when the manager exists, so a run without
            // a journal has no handlers for them.
            if (_connections != null)
            {
                handlers.Add(new ConnectionConnectHandler(_connections, _profiles!));
                handlers.Add(new ConnectionDisconnectHandler(_connections));
            }
            return new RequestDispatcher(handlers, _logger);
        }

        private IProxyEngine? CurrentEngine()
        {
            // Copies the field into a local so a concurrent Stop that clears it cannot turn the
            // null check and the use into a null dereference. ActiveProfileId and CurrentPhase
            // follow the same pattern.
            EngineSupervisor? supervisor = _supervisor;
            return supervisor == null ? null : supervisor.Engine;
        }

        private string? ActiveProfileId()
        {
            Brinoto.Service.Connection.ConnectionManager? connections = _connections;
            return connections == null ? null : connections.ProfileId;
        }

        private Brinoto.Core.Connection.ConnectionPhase CurrentPhase()
        {
            Brinoto.Service.Connection.ConnectionManager? connections = _connections;
            // Reports Disconnected when no manager exists, such as on a run without a journal or
            // after Stop.
            return connections == null ? Brinoto.Core.Connection.ConnectionPhase.Disconnected : connections.Phase;
        }

        private bool TunnelAdapterPresent()
        {
            // Returns false when no underlay reader exists. Otherwise it reads the interface list
            // afresh on every call and stops at the first Brinoto tunnel entry.
            IUnderlayReader? reader = _underlay;
            if (reader == null)
            {
                return false;
            }
            foreach (Brinoto.Core.Network.UnderlayInterface entry in reader.Read().Interfaces)
            {
                if (entry.IsBrinotoTunnel)
                {
                    return true;
                }
            }
            return false;
        }

        private void CreateStores(Logger logger, bool withPersistentState)
        {
            IProfileStore profileStore;
            ISubscriptionStore subscriptionStore;
            IDnsPreferenceStore dnsPreferenceStore;
            DpapiSecretProtector protector;
            // Both encrypted stores share one DPAPI protector, whose entropy comes from store.key
            // under the data root.
            if (withPersistentState)
            {
                protector = new DpapiSecretProtector(new FileEntropySource(System.IO.Path.Combine(ServicePaths.DataRoot, "store.key")));
                profileStore = new EncryptedFileProfileStore(ServicePaths.ProfileStorePath, protector);
                subscriptionStore = new EncryptedFileSubscriptionStore(ServicePaths.SubscriptionStorePath, protector);
            }
            else
            {
                // Nothing is kept between runs, and no server a user typed in is written down
                // either. A harness never shares the real data root, so it must not be able to
                // land there at all.
                logger.Information("This run keeps no stored servers or subscriptions");
                profileStore = new InMemoryProfileStore();
                subscriptionStore = new InMemorySubscriptionStore();
            }
            // The DNS preference store is chosen on its own and is given no protector, unlike the
            // profile and subscription stores.
            IDnsPreferenceStore dnsStoreChoice = withPersistentState
                ? new FileDnsPreferenceStore(ServicePaths.DnsPreferencePath)
                : new InMemoryDnsPreferenceStore();
            dnsPreferenceStore = _dnsStoreOverride ?? dnsStoreChoice;
            _dnsPreferences = new Brinoto.Service.Dns.DnsPreferenceRegistry(dnsPreferenceStore, logger);
            // Loads run in order: DNS, then profiles, then subscriptions. The subscription service
            // is built over the already loaded profile registry.
            _dnsPreferences.Load();
            _profiles = new ProfileRegistry(_profileStoreOverride ?? profileStore, logger);
            _profiles.Load();
            _subscriptions = new SubscriptionService(_subscriptionStoreOverride ?? subscriptionStore,
                _fetcherOverride ?? new HttpSubscriptionFetcher(), _profiles, logger);
            _subscriptions.Load();
            // Hooked only after every load, so any Changed raised during loading reaches no
            // handler here.
            _profiles.Changed += OnProfilesChanged;
        }

        private void OnProfilesChanged(object? sender, EventArgs e)
        {
            EventHub? hub = _hub;
            // The payload is an empty JSON object. The event only signals that the profile list
            // changed.
            hub?.Publish("profiles", "{}");
        }

        private void OpenJournalAndRecover(Logger logger, bool withPersistentState)
        {
            // An override root opens the journal even on a run without persistent state.
            string? root = _journalRootOverride;
            if (root == null)
            {
                // Nothing is kept between runs when the service does not own the data root, and
                // the coordinator stays absent: a process that cannot write its recovery record
                // must not be able to change network state.
                if (!withPersistentState)
                {
                    logger.Information("This run keeps no network state journal, so it cannot change network state");
                    return;
                }
                root = ServicePaths.StateDirectory;
            }

            JournalStoreOptions options = new JournalStoreOptions
            {
                RequireRestrictedAcl = _journalRootOverride == null,
                ProductVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty,
                OsVersion = System.Environment.OSVersion.Version.ToString()
            };
            // If the store fails to open, this logs and returns with _journal null. The
            // coordinator and recovery manager are then never built, and the connection manager
            // step declines too.
            try
            {
                _journal = new FileJournalStore(root, options);
            }
            catch (JournalException ex)
            {
                logger.Critical("The network state journal could not be opened, so no network change is possible",
                    new LogField("code", ex.Code), new LogField("detail", ex.Message));
                return;
            }

            // One options instance is shared by the coordinator and the recovery manager.
            NetworkTransactionOptions transactionOptions = new NetworkTransactionOptions();
            INetworkMutationProvider provider = _mutationOverride ?? new WindowsNetworkMutationProvider();
            // A fresh GUID in "N" format, 32 hex digits without hyphens, is generated for each
            // composition.
            _coordinator = new NetworkTransactionCoordinator(_journal, provider, logger, transactionOptions,
                Guid.NewGuid().ToString("N"));
            _recovery = new RecoveryManager(_journal, provider, logger, transactionOptions, _coordinator);
            try
            {
                // Blocks on the async recovery so that it finishes before the stores, supervisor
                // and connection manager are created.
                _recoveryReport = _recovery.RunAsync(System.Threading.CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
            catch (JournalException ex)
            {
                logger.Critical("Network state recovery failed", new LogField("code", ex.Code),
                    new LogField("detail", ex.Message));
                return;
            }
            // The report's SafeToProceed is logged as changesAllowed.
            logger.Information("Network state journal opened", new LogField("path", _journal.FilePath),
                new LogField("generation", _journal.Generation), new LogField("aclRestricted", _journal.AclRestricted),
                new LogField("changesAllowed", _recoveryReport.SafeToProceed));
        }

        private Brinoto.Core.Connection.SubscriptionStanding StandingOf(Brinoto.Core.Profiles.Profile profile)
        {
            SubscriptionService? subscriptions = _subscriptions;
            // Passed to the connection manager as a delegate. It yields NotApplicable when the
            // subscription service is absent, for example after Stop.
            return subscriptions == null ? Brinoto.Core.Connection.SubscriptionStanding.NotApplicable
                : subscriptions.StandingOf(profile);
        }

        private void CreateConnectionManager(Logger logger, bool withPersistentState)
        {
            // All three must exist. Otherwise no tunnel, underlay reader, watchers or connect
            // handlers are built.
            if (_coordinator == null || _recovery == null || _journal == null)
            {
                logger.Information("This run has no network state journal, so connect and disconnect are not offered");
                return;
            }
            Brinoto.Service.Connection.TunnelConfigFile configFile = new Brinoto.Service.Connection.TunnelConfigFile(
                _stateRootOverride ?? _journalRootOverride ?? ServicePaths.StateDirectory, withPersistentState);
            // Clears old tunnel configuration before the tunnel supervisor is created over the
            // same file.
            configFile.RemoveLeftovers();

            IUnderlayReader underlay = _underlayOverride ?? new WindowsUnderlayReader("Brinoto");
            _underlay = underlay;
            // A separate resolver, built by the same root rule as in CreateSupervisor.
            EngineBinaryResolver resolver = _engineRootOverride == null
                ? EngineBinaryResolver.CreateDefault()
                : new EngineBinaryResolver(_engineRootOverride);
            Brinoto.Service.Connection.ConnectionOptions options = new Brinoto.Service.Connection.ConnectionOptions();
            // The same options instance goes to the tunnel supervisor and the manager, and also
            // supplies the network watcher's debounce.
            options.DnsPreference = _dnsPreferences;
            _tunnel = new Brinoto.Service.Connection.TunnelSupervisor(new Brinoto.Engines.SingBox.SingBoxTunnelEngine(),
                resolver, _launcherOverride ?? new WindowsProcessLauncher(), underlay, configFile, logger, options);
            // The traffic, latency, resolver and server probe overrides are passed as they stand,
            // null when UseMachine was not called. Only the connectivity probe gets a default
            // here.
            _connections = new Brinoto.Service.Connection.ConnectionManager(_supervisor!, _tunnel, _coordinator,
                _recovery, underlay, new BootstrapResolver(), _connectivityOverride ?? new ConnectivityProbe(), options, logger,
                new WindowsOsInformation(), null, null, _trafficOverride, _latencyOverride, _resolverProbeOverride, _serverProbeOverride,
                StandingOf);
            _connections.StateChanged += OnConnectionStateChanged;
            _connections.Progress += OnConnectionProgress;
            // Rapid network changes are debounced by options.Timeouts.NetworkChangeDebounce before
            // Changed fires.
            _networkWatcher = new WindowsNetworkChangeWatcher(options.Timeouts.NetworkChangeDebounce);
            _networkWatcher.Changed += OnNetworkChanged;
            _networkWatcher.Start();
            // The power watcher is not started here. Its events come only from transitions pushed
            // through ReportPowerTransition.
            _powerWatcher = new PushedPowerEventWatcher();
            _powerWatcher.PowerChanged += OnPowerChanged;
        }

        public void ReportPowerTransition(PowerTransition transition)
        {
            // Does nothing when no power watcher exists, either because no connection manager was
            // built or because Stop cleared it.
            PushedPowerEventWatcher? watcher = _powerWatcher;
            watcher?.Report(transition);
        }

        private void OnNetworkChanged(object? sender, NetworkChangedEventArgs e)
        {
            Brinoto.Service.Connection.ConnectionManager? connections = _connections;
            // A network change is ignored when there is no manager to rebuild.
            if (connections == null)
            {
                return;
            }
            _logger?.Information("The network changed", new LogField("kind", e.Kind),
                new LogField("coalesced", e.Coalesced), new LogField("available", e.NetworkAvailable));
            connections.NotifyEnvironmentChanged(Brinoto.Contracts.Messages.AnnouncementKind.RebuildingAfterNetworkChange);
        }

        private void OnPowerChanged(object? sender, PowerEventArgs e)
        {
            // Only a resume triggers a rebuild. Every other transition is ignored.
            if (e.Transition != PowerTransition.Resumed)
            {
                return;
            }
            Brinoto.Service.Connection.ConnectionManager? connections = _connections;
            if (connections == null)
            {
                return;
            }
            _logger?.Information("The machine resumed; the previous connection is not trusted");
            // A suspend can take the adapters down without a route change, so re-evaluate
            // unconditionally rather than waiting on the trigger path.
            _networkWatcher?.RequestReevaluation();
            connections.NotifyEnvironmentChanged(Brinoto.Contracts.Messages.AnnouncementKind.RebuildingAfterResume);
        }

        private void OnConnectionProgress(object? sender, Brinoto.Contracts.Messages.ConnectionProgressEvent progress)
        {
            EventHub? hub = _hub;
            if (hub == null)
            {
                return;
            }
            // Serialization or publish failures are swallowed, so the connection manager's event
            // raising is not interrupted.
            try
            {
                hub.Publish("connection", IpcJson.Serialize(progress));
            }
            catch (Exception)
            {
            }
        }

        private void OnConnectionStateChanged(object? sender, Brinoto.Service.Connection.ConnectionSnapshot snapshot)
        {
            EventHub? hub = _hub;
            if (hub == null)
            {
                return;
            }
            try
            {
                // Progress events and status snapshots share the "connection" topic. Reconnect is
                // read from _connections, which Stop may have cleared, giving null.
                hub.Publish("connection", IpcJson.Serialize(ConnectionStatusMapper.ToContract(snapshot,
                    _connections == null ? null : _connections.Reconnect)));
            }
            catch (Exception)
            {
            }
        }

        private EngineSupervisor CreateSupervisor(Logger logger)
        {
            // Without an override, the engine is XrayEngine, with the default binary resolver
            // unless an engine root was given.
            IProxyEngine engine = _engineOverride ?? new XrayEngine();
            EngineBinaryResolver resolver = _engineRootOverride == null
                ? EngineBinaryResolver.CreateDefault()
                : new EngineBinaryResolver(_engineRootOverride);
            return new EngineSupervisor(engine, resolver, _launcherOverride ?? new WindowsProcessLauncher(),
                new LoopbackPortAllocator(), new LoopbackProbe(), logger);
        }

        private void CreateUpdateCoordinator(Logger logger, bool withFileLog)
        {
            // A run without a file log gets no update coordinator, so the update handlers read
            // null from _updates.
            if (!withFileLog)
            {
                logger.Information("This run has no update subsystem, because it does not own the data root");
                return;
            }
            System.Version? version = Assembly.GetExecutingAssembly().GetName().Version;
            // When the assembly version cannot be parsed, updates are disabled for this run rather
            // than failing the start.
            if (!Brinoto.Core.Updates.ProductVersion.TryParse(version?.ToString(), out Brinoto.Core.Updates.ProductVersion current))
            {
                logger.Warning("This build has a version updates cannot be ordered against", new Brinoto.Diagnostics.Logging.LogField("version", version));
                return;
            }
            // Enabled before the origin client is built, so the client's requests use it.
            Brinoto.Platform.Updates.HttpsUpdateOriginClient.EnableModernTls();
            _updates = new Brinoto.Service.Updates.UpdateCoordinator(
                new Brinoto.Platform.Updates.HttpsUpdateOriginClient(),
                ServicePaths.DataRoot, current, logger,
                () => _connections,
                new Brinoto.Service.Updates.UpdaterLauncher());
            _updates.StatusChanged += OnUpdateStatusChanged;
        }

        private void OnUpdateStatusChanged(object? sender, Brinoto.Contracts.Messages.UpdateStatusPayload status)
        {
            EventHub? hub = _hub;
            if (hub == null)
            {
                return;
            }
            // Same best-effort publishing as the connection events: exceptions are dropped.
            try
            {
                hub.Publish("update", IpcJson.Serialize(status));
            }
            catch (Exception)
            {
            }
        }

        private void OnEngineStateChanged(object? sender, EngineStatus status)
        {
            EventHub? hub = _hub;
            if (hub == null)
            {
                return;
            }
            try
            {
                // Each engine event carries the current weak-cipher flag alongside the status.
                hub.Publish("engine", IpcJson.Serialize(EngineStatusMapper.ToContract(status, _weakCipherPolicy)));
            }
            catch (Exception)
            {
                // Publishing is best-effort; a sink never disturbs the engine loop.
            }
        }

        /// <summary>Stops the server and everything the host started, then releases the log sinks.</summary>
        public void Stop()
        {
            // Each field is swapped to null before its object is disposed. Lambdas and event
            // handlers then see null, and a second Stop finds nothing left to dispose.
            IpcServer? server = _server;
            _server = null;
            if (server != null)
            {
                // Gives the server up to 10 seconds to stop before disposing it, so clients stop
                // arriving before anything behind the handlers goes away.
                server.Stop(TimeSpan.FromSeconds(10));
                server.Dispose();
            }
            // Both watchers are detached and disposed before the manager, so no network or power
            // event reaches a manager being disposed.
            WindowsNetworkChangeWatcher? networkWatcher = _networkWatcher;
            _networkWatcher = null;
            if (networkWatcher != null)
            {
                networkWatcher.Changed -= OnNetworkChanged;
                networkWatcher.Dispose();
            }
            PushedPowerEventWatcher? powerWatcher = _powerWatcher;
            _powerWatcher = null;
            if (powerWatcher != null)
            {
                powerWatcher.PowerChanged -= OnPowerChanged;
                powerWatcher.Dispose();
            }
            Brinoto.Service.Connection.ConnectionManager? manager = _connections;
            _connections = null;
            if (manager != null)
            {
                manager.StateChanged -= OnConnectionStateChanged;
                manager.Progress -= OnConnectionProgress;
                manager.Dispose();
            }
            // The tunnel is disposed after the manager that drives it.
            Brinoto.Service.Connection.TunnelSupervisor? tunnel = _tunnel;
            _tunnel = null;
            tunnel?.Dispose();
            Brinoto.Service.Updates.UpdateCoordinator? updateCoordinator = _updates;
            _updates = null;
            if (updateCoordinator != null)
            {
                updateCoordinator.StatusChanged -= OnUpdateStatusChanged;
                updateCoordinator.Dispose();
            }
            // The supervisor goes after the connection manager, which was built over it.
            EngineSupervisor? supervisor = _supervisor;
            _supervisor = null;
            if (supervisor != null)
            {
                supervisor.StateChanged -= OnEngineStateChanged;
                supervisor.Dispose();
            }
            // The coordinator is disposed before the journal it was built over.
            NetworkTransactionCoordinator? coordinator = _coordinator;
            _coordinator = null;
            coordinator?.Dispose();
            FileJournalStore? journal = _journal;
            _journal = null;
            journal?.Dispose();
            // The final message is written and flushed while the sinks are still open.
            if (_logger != null)
            {
                _logger.Information("Brinoto service host stopped");
                _logger.Flush();
            }
            foreach (ILogSink sink in _sinks)
            {
                // A failing sink is skipped so the rest are still disposed.
                try
                {
                    sink.Dispose();
                }
                catch (Exception)
                {
                }
            }
            _sinks.Clear();
        }

        public void Dispose()
        {
            Stop();
        }

        private static string DescribeCurrentIdentity()
        {
            try
            {
                // Returns the current Windows account name, or "unknown" when the name is null or
                // a SecurityException is thrown.
                using (System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    return identity.Name ?? "unknown";
                }
            }
            catch (System.Security.SecurityException)
            {
                return "unknown";
            }
        }
    }
}
