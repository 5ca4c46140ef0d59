/*
 * Builds the service the way ServiceHost composes it, over fresh scratch directories and in-memory
 * doubles, so job tests can send requests straight to its dispatcher. FakeNetwork keeps route and
 * resolver state in a dictionary. FakeMachine takes every machine-facing role and launches
 * FakeProcess objects, each of which listens on the loopback port named in its engine
 * configuration while it runs. The ServiceUnderTest constructor wires FakeMachine's tunnel check
 * to the host's tunnel status, and it forces the tunnel supervisor into Ready when a connection
 * reaches StartingTunnel. Scratch supplies temporary directories and a polling wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Engines;
using Brinoto.Engines.SingBox;
using Brinoto.Engines.Xray;
using Brinoto.Platform.Network;
using Brinoto.Platform.Processes;
using Brinoto.Service;
using Brinoto.Service.Connection;
using Brinoto.Service.Ipc;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brinoto.Tests.Service.Jobs;

/// <summary>
/// The service as ServiceHost composes it, over a journal and state directory of its own and the
/// doubles below, answering requests through its dispatcher.
/// </summary>
internal sealed class ServiceUnderTest : IDisposable
{
    public const string ServerLink = "ss://YWVzLTI1Ni1nY206c2VjcmV0@203.0.113.10:8388#Test";

    private readonly RequestDispatcher _dispatcher;
    private readonly string _scratch;
    /// <summary>
    /// True only when the constructor made the journal root itself; Dispose deletes a root it was
    /// given only in that case, and a root passed in is left for the caller.
    /// </summary>
    private readonly bool _ownsScratch;

    public ServiceUnderTest(FakeNetwork network = null, FakeMachine machine = null, string journalRoot = null)
    {
        Network = network ?? new FakeNetwork();
        Machine = machine ?? new FakeMachine();
        _ownsScratch = journalRoot == null;
        JournalRoot = journalRoot ?? Scratch.NewDirectory();
        _scratch = Scratch.NewDirectory();
        // Placeholder executables for Xray and sing-box are written under
        // engines/<directory>/<version>, so the binary resolver finds a file; FakeMachine never
        // runs them.
        string engines = Path.Combine(_scratch, "engines");
        foreach (EngineDescriptor engine in new[] { new XrayEngine().Descriptor, new SingBoxTunnelEngine().Descriptor })
        {
            string folder = Path.Combine(engines, engine.DirectoryName, engine.Version);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, engine.ExecutableFileName), "engine");
        }

        // Each instance gets a name made unique by a fresh GUID, and the security policy admits
        // only the LocalSystem identity.
        Host = new ServiceHost("Brinoto.Tests." + Guid.NewGuid().ToString("N"),
            IpcSecurityPolicy.CreateForIdentities(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)), null);
        Host.UseEngine(new XrayEngine(), engines);
        Host.UseJournalRoot(JournalRoot);
        Host.UseStateRoot(Path.Combine(_scratch, "state"));
        Host.UseNetworkMutationProvider(Network);
        // FakeMachine implements all eight interfaces, so the same object fills every slot.
        Host.UseMachine(Machine, Machine, Machine, Machine, Machine, Machine, Machine, Machine);
        _dispatcher = Host.Compose(false);
        // This is set after Compose because it reads Host.Tunnel; FakeMachine.Read lists the
        // tunnel adapter only while this returns true.
        Machine.TunnelRunning = () => Host.Tunnel != null && Host.Tunnel.GetStatus().State != TunnelState.Stopped;
        // When the host has no connection coordinator, no handlers are attached and States stays
        // empty.
        if (Host.Connections != null)
        {
            Host.Connections.Progress += OnProgress;
            // Snapshots can arrive from other threads, so readers of States should lock it as
            // well.
            Host.Connections.StateChanged += (sender, snapshot) => { lock (States) States.Add(snapshot); };
        }
    }

    public ServiceHost Host { get; }

    public FakeNetwork Network { get; }

    public FakeMachine Machine { get; }

    public string JournalRoot { get; }

    public List<ConnectionSnapshot> States { get; } = new List<ConnectionSnapshot>();

    public string JournalPath => Path.Combine(JournalRoot, Brinoto.Platform.Journal.FileJournalStore.FileName);

    public string AddServer()
    {
        Host.Profiles.Add(ServerLink);
        // This returns the first profile's id, which is the new one only on a host holding no
        // other profiles.
        return Host.Profiles.All()[0].Id;
    }

    public RequestResult Call(string method, object payload = null)
    {
        // A missing payload is sent as an empty JSON object, and each call gets a new Subscriber,
        // so subscriptions never carry over from one call to the next.
        return _dispatcher.Dispatch(method, payload == null ? "{}" : IpcJson.Serialize(payload),
            new RequestContext("test", "tester", new Subscriber()));
    }

    public T Answer<T>(string method, object payload = null)
    {
        RequestResult result = Call(method, payload);
        // The failure message is built only on failure, since Error is read only then.
        Assert.True(result.Succeeded, result.Succeeded ? null : result.Error.Code + ": " + result.Error.TechnicalDetail);
        return (T)result.Payload;
    }

    public ConnectionStatusReport Connect(string profileId)
    {
        return Answer<ConnectionStatusReport>("connection.connect", new ConnectRequest { ProfileId = profileId });
    }

    public JournalProjection Journal()
    {
        // The host's whole journal is read and folded, as recovery would see it.
        return TransactionProjection.Project(Host.Coordinator.Journal.Read().Records);
    }

    public void Dispose()
    {
        // The host is disposed first so that its files are closed before the directories are
        // deleted.
        Host.Dispose();
        Scratch.Delete(_scratch);
        if (_ownsScratch)
        {
            Scratch.Delete(JournalRoot);
        }
    }

    /// <summary>
    /// The tunnel's start joins sing-box to a Windows job object and waits for its Wintun adapter,
    /// which only Windows provides; it is put in the Ready state that start reaches there, at the
    /// moment the connection asks for it.
    /// </summary>
    private void OnProgress(object sender, ConnectionProgressEvent progress)
    {
        if (progress.Stage != ConnectionState.StartingTunnel)
        {
            return;
        }
        TunnelSupervisor tunnel = Host.Tunnel;
        // The fields are found by name, so if either private field in TunnelSupervisor is renamed,
        // GetField returns null and SetValue throws.
        typeof(TunnelSupervisor).GetField("_interfaceId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(tunnel, FakeMachine.TunnelId);
        typeof(TunnelSupervisor).GetField("_state", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(tunnel, TunnelState.Ready);
    }

    private sealed class Subscriber : IEventSubscriber
    {
        public IList<string> Topics { get; } = new List<string>();

        public void Subscribe(string topic) => Topics.Add(topic);

        public void Unsubscribe(string topic) => Topics.Remove(topic);
    }
}

internal static class Scratch
{
    public static string NewDirectory()
    {
        // The GUID keeps concurrent tests from sharing a directory.
        string path = Path.Combine(Path.GetTempPath(), "brinoto-jobs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static void Delete(string path)
    {
        try
        {
            // A directory that is still in use is left behind instead of failing the test.
            Directory.Delete(path, true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>Waits for a condition another thread brings about.</summary>
    public static bool Until(Func<bool> condition, int seconds = 20)
    {
        // The condition is checked before the deadline, so a condition already true returns at
        // once; otherwise it is polled every 20 ms, and false means it stayed false past the
        // deadline, which is how EngineJobsTests shows that no third launch happens within 2 s.
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                return false;
            }
            Thread.Sleep(20);
        }
        return true;
    }
}

/// <summary>
/// The host's routes and resolvers, held in memory: what was observed is what was last applied or
/// put back, and a key never set reads as absent.
/// </summary>
internal sealed class FakeNetwork : INetworkMutationProvider
{
    /// <summary>
    /// Absent values are never stored, so Count and Copy reflect only keys that currently hold a
    /// value.
    /// </summary>
    private readonly Dictionary<NetworkStateKey, NetworkStateValue> _state = new Dictionary<NetworkStateKey, NetworkStateValue>();

    /// <summary>Called before each change is made, with the step's key.</summary>
    public Action<NetworkStateKey> BeforeApply { get; set; }

    /// <summary>Changes of this kind are refused.</summary>
    public NetworkStateKind? RefuseApply { get; set; }

    /// <summary>Changes of this kind are accepted but not made.</summary>
    public NetworkStateKind? IgnoreApply { get; set; }

    /// <summary>Putting back a value of this kind is refused.</summary>
    public NetworkStateKind? RefuseRevert { get; set; }

    public int Count
    {
        // The lock is needed because the service may call into this provider from threads other
        // than the test's.
        get { lock (_state) return _state.Count; }
    }

    public IDictionary<NetworkStateKey, NetworkStateValue> Copy()
    {
        lock (_state) return new Dictionary<NetworkStateKey, NetworkStateValue>(_state);
    }

    public void Set(NetworkStateKey key, NetworkStateValue value)
    {
        lock (_state)
        {
            // Setting an absent value deletes the key, which is how a step that created a route is
            // undone.
            if (value.IsPresent) _state[key] = value;
            else _state.Remove(key);
        }
    }

    public bool Supports(NetworkStateKind kind) => true;

    public Task<NetworkStateValue> ObserveAsync(NetworkStateKey key, CancellationToken cancellationToken)
    {
        // A key that is not stored reads as absent rather than as an error.
        lock (_state) return Task.FromResult(_state.TryGetValue(key, out NetworkStateValue value) ? value : NetworkStateValue.Absent());
    }

    public Task ApplyAsync(NetworkStateKey key, NetworkStateValue desired, CancellationToken cancellationToken)
    {
        // The hook runs before any refusal, so it is called even for changes that are then
        // refused.
        BeforeApply?.Invoke(key);
        // A null kind never equals a real kind, so nothing is refused until a test sets one.
        if (RefuseApply == key.Kind) throw new NetworkMutationException(ErrorCode.NetworkOperationFailed, "refused");
        // An ignored change leaves the state unchanged, so a later observation matches neither the
        // step's after value nor anything new.
        if (IgnoreApply != key.Kind) Set(key, desired);
        return Task.CompletedTask;
    }

    public Task RevertAsync(NetworkStateKey key, NetworkStateValue original, CancellationToken cancellationToken)
    {
        // A refused revert fails with NetworkRestoreFailed and leaves Brinoto's value in place.
        if (RefuseRevert == key.Kind) throw new NetworkMutationException(ErrorCode.NetworkRestoreFailed, "refused");
        Set(key, original);
        return Task.CompletedTask;
    }
}

/// <summary>
/// The rest of the machine: one wired adapter with the default route, the tunnel adapter while a
/// tunnel runs, engines that listen on the loopback port their configuration names, and probes
/// that answer as told.
/// </summary>
internal sealed class FakeMachine : IProcessLauncher, IUnderlayReader, IConnectivityProbe, IResolverProbe,
    IServerReachabilityProbe, ITrafficCounterReader, ILatencyProbe, IConnectionTester
{
    public static readonly NetworkInterfaceId WiredId = new NetworkInterfaceId(1, "{6b2a7d10-0000-4000-8000-000000000001}");
    /// <summary>
    /// This is the id OnProgress writes into the tunnel supervisor and the one Read lists while the
    /// tunnel runs.
    /// </summary>
    public static readonly NetworkInterfaceId TunnelId = new NetworkInterfaceId(77, "{6b2a7d10-0000-4000-8000-000000000077}");

    private long _bytes;

    /// <summary>
    /// Defaults to false, so the tunnel adapter stays hidden until ServiceUnderTest wires this up.
    /// </summary>
    public Func<bool> TunnelRunning { get; set; } = () => false;

    public List<ProcessLaunchRequest> Launches { get; } = new List<ProcessLaunchRequest>();

    public List<FakeProcess> Processes { get; } = new List<FakeProcess>();

    /// <summary>Engines exit at once with this code, after writing one line.</summary>
    public int? ExitAtOnce { get; set; }

    /// <summary>Running engines exit with code 2 this long after their listener is first reached.</summary>
    public TimeSpan? CrashAfter { get; set; }

    /// <summary>Engines exit with code 2 this long after launch, before their listener opens.</summary>
    public TimeSpan? ExitDuringStart { get; set; }

    public bool Online { get; set; } = true;

    /// <summary>Called when traffic through the applied routes is checked.</summary>
    public Action BeforeVerify { get; set; }

    public List<Uri> Tested { get; } = new List<Uri>();

    public ILaunchedProcess Launch(ProcessLaunchRequest request)
    {
        lock (Launches) Launches.Add(request);
        // ExitAtOnce wins over ExitDuringStart, which wins over a listening process; the listener
        // port is read from the first inbound of the configuration passed on standard input.
        FakeProcess process = ExitAtOnce is int code
            ? FakeProcess.Dead(code, "failed to load config: bad outbound")
            : ExitDuringStart is TimeSpan after
            ? FakeProcess.Exiting(after)
            : FakeProcess.Listening((int)JObject.Parse(request.StandardInput)["inbounds"][0]["port"], CrashAfter);
        lock (Processes) Processes.Add(process);
        return process;
    }

    public NetworkUnderlay Read()
    {
        List<UnderlayInterface> adapters = new List<UnderlayInterface> { new UnderlayInterface(WiredId, "Ethernet", true, false, false) };
        if (TunnelRunning())
        {
            adapters.Add(new UnderlayInterface(TunnelId, "Brinoto", true, false, true));
        }
        // Apart from the tunnel adapter, the machine has a single default route through the wired
        // adapter's gateway, 192.168.1.1.
        return new NetworkUnderlay(adapters, new[] { new UnderlayDefaultRoute(WiredId, NetworkAddress.Parse("192.168.1.1"), 25) });
    }

    public Task<ConnectivityVerdict> RunAsync(ConnectivityPolicy policy, CancellationToken cancellationToken)
    {
        BeforeVerify?.Invoke();
        // Both signals share one outcome, so Online alone decides whether the whole verdict passes
        // or fails.
        SignalOutcome outcome = Online ? SignalOutcome.Succeeded : SignalOutcome.Failed;
        ConnectivityVerdict verdict = new ConnectivityVerdict();
        verdict.Add(new ConnectivitySignal(ConnectivitySignalKind.HttpsFetch, outcome, "probe", string.Empty));
        verdict.Add(new ConnectivitySignal(ConnectivitySignalKind.Resolution, outcome, "probe", string.Empty));
        return Task.FromResult(verdict);
    }

    /// <summary>
    /// This is a real TCP connect to loopback, so it succeeds only while a FakeProcess listener is
    /// open, and under CrashAfter it is this connect that starts the crash timer; the timeout and
    /// token are not used.
    /// </summary>
    public async Task<bool> IsLocalPortOpenAsync(int port, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using (TcpClient client = new TcpClient())
        {
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, port).ConfigureAwait(false);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    public Task<ResolverProbeResult> AskAsync(ResolverProbeRequest request, CancellationToken cancellationToken)
    {
        return Task.FromResult(new ResolverProbeResult(request.Transport, ResolverProbeOutcome.Answered));
    }

    public Task<ServerProbeOutcome> ProbeAsync(IPAddress address, int port, TimeSpan timeout, CancellationToken cancellationToken)
    {
        return Task.FromResult(ServerProbeOutcome.Reachable);
    }

    public TrafficCounters Read(NetworkInterfaceId adapter)
    {
        // Every read adds 1000 to one counter shared by all adapters: the first read gives 1000
        // and 2000, the second 2000 and 4000.
        long bytes = Interlocked.Add(ref _bytes, 1000);
        return new TrafficCounters(bytes, 2 * bytes, DateTime.UtcNow);
    }

    public Task<LatencySample> MeasureAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
    {
        return Task.FromResult(new LatencySample(TimeSpan.FromMilliseconds(42), true));
    }

    public ConnectionTestOutcome Test(Uri address, TimeSpan timeout)
    {
        lock (Tested) Tested.Add(address);
        // Online decides the outcome alone, whatever the address is.
        return Online
            ? new ConnectionTestOutcome { Succeeded = true, StatusCode = 204, Elapsed = TimeSpan.FromMilliseconds(120) }
            : new ConnectionTestOutcome { Succeeded = false, Failure = ErrorCode.ConnectionTestFailed };
    }

    public string ReadSmallText(Uri address, TimeSpan timeout)
    {
        lock (Tested) Tested.Add(address);
        // This text is fixed, and the address is recorded in Tested just as Test records it.
        return "ip=198.51.100.7\nloc=NL\n";
    }
}

/// <summary>An engine process: a loopback listener while it runs.</summary>
internal sealed class FakeProcess : ILaunchedProcess
{
    /// <summary>
    /// Ids come from one static counter, increased atomically, so the first process gets 40001.
    /// </summary>
    private static int _ids = 40000;
    private readonly TcpListener _listener;
    private readonly string _lastWords;
    private Timer _crash;

    private FakeProcess(TcpListener listener, string lastWords, int? exitCode)
    {
        _listener = listener;
        _lastWords = lastWords;
        ExitCode = exitCode;
        // Only a process made without an exit code starts out running; Dead processes are finished
        // from the start.
        IsRunning = exitCode == null;
        ProcessId = Interlocked.Increment(ref _ids);
    }

    public static FakeProcess Listening(int port, TimeSpan? crashAfter)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        FakeProcess process = new FakeProcess(listener, null, null);
        if (crashAfter is TimeSpan delay)
        {
            // Counted from the supervisor's readiness check, so a slow start is never taken for a crash.
            listener.BeginAcceptTcpClient(_ => process._crash = new Timer(__ => process.Exit(2), null, delay, Timeout.InfiniteTimeSpan), null);
        }
        return process;
    }

    /// <summary>
    /// There is no listener, and the line given here reaches the supervisor only through
    /// WaitForOutput.
    /// </summary>
    public static FakeProcess Dead(int code, string lastWords) => new FakeProcess(null, lastWords, code);

    public static FakeProcess Exiting(TimeSpan after)
    {
        // It counts as running but has no listener, so a readiness check never succeeds before the
        // timer ends it with code 2.
        FakeProcess process = new FakeProcess(null, "failed to open the inbound", null);
        process._crash = new Timer(_ => process.Exit(2), null, after, Timeout.InfiniteTimeSpan);
        return process;
    }

    public event EventHandler<ProcessOutputEventArgs> OutputReceived;

    public event EventHandler Exited;

    public int ProcessId { get; }

    public bool IsRunning { get; private set; }

    public int? ExitCode { get; private set; }

    /// <summary>
    /// This never waits: it reports at once whether the process has already exited.
    /// </summary>
    public bool WaitForExit(TimeSpan timeout) => !IsRunning;

    public bool WaitForOutput(TimeSpan timeout)
    {
        // Each call raises the stored line on standard error again, and processes made by
        // Listening have none to raise.
        if (_lastWords != null) OutputReceived?.Invoke(this, new ProcessOutputEventArgs(ProcessStream.StandardError, _lastWords));
        return true;
    }

    /// <summary>
    /// Closing standard input ends the process with code 0, while Terminate uses 1.
    /// </summary>
    public void CloseStandardInput() => Exit(0);

    public void Terminate() => Exit(1);

    public void Exit(int code)
    {
        // The lock and the IsRunning check make an exit from the timer and an exit from a stop
        // race safely, so Exited is raised at most once.
        lock (this)
        {
            if (!IsRunning) return;
            IsRunning = false;
            ExitCode = code;
            _listener?.Stop();
        }
        // The event is raised outside the lock, so handlers may call back into the process.
        Exited?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // Disposing stops the timer and the listener without raising Exited.
        _crash?.Dispose();
        _listener?.Stop();
    }
}
