using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using AddressFamily = System.Net.Sockets.AddressFamily;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// The vendor-neutral channel for a host-network mutation that cannot be
    /// made today.
    ///
    /// This provider supports no state kind: <see cref="ObserveAsync"/>,
    /// <see cref="ApplyAsync"/> and <see cref="RevertAsync"/> all <i>refuse</i>
    /// — they never report success.
    /// <para>
    /// Reporting success here would be the catastrophic failure mode: an
    /// adoption would be recorded as done, and termination would later "restore"
    /// an adapter state nobody ever changed.
    /// </para>
    /// </summary>
    public sealed class UnavailableNetworkMutationProvider : INetworkMutationProvider
    {
        /// <summary>
        /// Callers can check this first; the mutation methods below must not be reached for any
        /// kind.
        /// </summary>
        public bool Supports(NetworkStateKind kind)
        {
            return false;
        }

        public Task<NetworkStateValue> ObserveAsync(NetworkStateKey key, CancellationToken cancellationToken)
        {
            // The exception is thrown when the method is called, before any Task exists. A caller
            // sees it at the call, not at an await.
            throw Refuse();
        }

        public Task ApplyAsync(NetworkStateKey key, NetworkStateValue desired, CancellationToken cancellationToken)
        {
            throw Refuse();
        }

        public Task RevertAsync(NetworkStateKey key, NetworkStateValue original, CancellationToken cancellationToken)
        {
            throw Refuse();
        }

        private static NetworkMutationException Refuse()
        {
            // Carries the catalogue code so the refusal reaches the operator as that outcome
            // rather than as Internal.
            return new NetworkMutationException(
                ErrorCode.NetworkMutationUnavailable,
                "This build cannot change host network state. The network mutation provider arrives with the tunnel work; nothing before it may touch routes, resolvers, or adapters.");
        }
    }

    /// <summary>
    /// The failure a refused host-network mutation raises, carrying its
    /// catalogue code because it is an operator-facing outcome rather than a
    /// programming error.
    /// </summary>
    [Serializable]
    public class NetworkMutationException : Exception
    {
        public NetworkMutationException()
        {
            Code = ErrorCode.Internal;
        }

        public NetworkMutationException(string message)
            : base(message)
        {
            Code = ErrorCode.Internal;
        }

        public NetworkMutationException(string message, Exception innerException)
            : base(message, innerException)
        {
            Code = ErrorCode.Internal;
        }

        public NetworkMutationException(ErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }

        protected NetworkMutationException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            Code = ErrorCode.Internal;
        }

        /// <summary>
        /// Only the constructor that takes a code sets anything other than Internal.
        /// </summary>
        public ErrorCode Code { get; private set; }
    }

    /// <summary>
    /// Finds a free port in the node's own loopback port range.
    ///
    /// A port is tested by binding 127.0.0.1:port with <c>ExclusiveAddressUse</c>.
    /// The probe socket is closed again at once: Brinoto wants to know a
    /// port is free, not to hold it shut against its own listener.
    /// </summary>
    public sealed class LoopbackPortAllocator : ILoopbackPortAllocator
    {
        /// <summary>The first port of the default range.</summary>
        public const int DefaultFirstPort = 51080;

        /// <summary>The default range's length.</summary>
        public const int DefaultPortCount = 64;

        private readonly int _firstPort;
        private readonly int _portCount;

        public LoopbackPortAllocator()
            : this(DefaultFirstPort, DefaultPortCount)
        {
        }

        /// <summary>
        /// Worked range: the defaults 51080 and 64 cover 51080 through 51143. The last port may be
        /// 65535 but no higher.
        /// </summary>
        public LoopbackPortAllocator(int firstPort, int portCount)
        {
            if (firstPort < 1 || firstPort > 65535) throw new ArgumentOutOfRangeException("firstPort");
            if (portCount < 1 || firstPort + portCount - 1 > 65535) throw new ArgumentOutOfRangeException("portCount");

            _firstPort = firstPort;
            _portCount = portCount;
        }

        /// <summary>
        /// Ports are tried lowest first and none is reserved. Another process can still take the
        /// returned port before the caller binds it.
        /// </summary>
        public int Allocate()
        {
            for (int i = 0; i < _portCount; i++)
            {
                int port = _firstPort + i;
                if (IsAvailable(port)) return port;
            }

            throw new PlatformQueryException(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "No free loopback port was found between {0} and {1}.",
                _firstPort,
                _firstPort + _portCount - 1));
        }

        public bool IsAvailable(int port)
        {
            if (port < 1 || port > 65535) return false;

            Socket probe = null;
            try
            {
                probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // Refuse a second bind of the same endpoint even by this same
                // user.
                probe.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, true);
                probe.Bind(new IPEndPoint(IPAddress.Loopback, port));
                return true;
            }
            catch (SocketException)
            {
                // Exactly one answer, whatever the cause: this port cannot be
                // used. Deciding the cause belongs to the caller.
                return false;
            }
            finally
            {
                // Runs on both the success and failure paths, so no probe socket outlives the
                // check.
                if (probe != null) probe.Close();
            }
        }
    }

    /// <summary>
    /// Whether 127.0.0.1:port has something accepting on it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The connect is bounded. A machine that drops the loopback SYN answers
    /// nothing at all, and an ask that waited for that answer would hang
    /// in front of the operator.
    /// </para>
    /// </remarks>
    public sealed class LoopbackProbe : ILoopbackProbe
    {
        public bool IsListening(int port, TimeSpan timeout)
        {
            if (port < 1 || port > 65535) return false;

            using (var client = new TcpClient(AddressFamily.InterNetwork))
            {
                try
                {
                    var pending = client.BeginConnect(IPAddress.Loopback, port, null, null);

                    // On timeout EndConnect is not called; disposal of the client ends the
                    // attempt.
                    if (!pending.AsyncWaitHandle.WaitOne(timeout)) return false;

                    client.EndConnect(pending);
                    return client.Connected;
                }
                catch (SocketException)
                {
                    return false;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// Reports that host connectivity changed, after quieting per the
    /// debounce-and-coalesce contract in <see cref="INetworkChangeWatcher"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The raw OS events arrive in bursts — an address installs, a route
    /// installs, the interface signals up — and each burst could fan out into a
    /// flood of re-provisioning. This watcher therefore never re-emits a raw
    /// event: each one only resets a single timer, and exactly one event is
    /// emitted once the source has been quiet for the debounce interval, carrying
    /// how many raw events it folded in. So a burst of N produces one event, not
    /// N, and no downstream work runs while the network is still settling.
    /// </para>
    /// <para>
    /// NetworkChange's events arrive on a framework thread-pool thread; the timer
    /// callback runs on one too. All of the watcher's mutable state is guarded by
    /// one gate.
    /// </para>
    /// </remarks>
    public sealed class WindowsNetworkChangeWatcher : INetworkChangeWatcher, IDisposable
    {
        private readonly TimeSpan _debounce;
        private System.Threading.Timer _timer;
        private NetworkChangeKind _pendingKind;
        private int _pendingCount;
        private bool _started;
        private bool _disposed;
        private readonly object _gate = new object();

        public WindowsNetworkChangeWatcher(TimeSpan debounce)
        {
            // A zero or negative interval falls back to two seconds.
            _debounce = debounce > TimeSpan.Zero ? debounce : TimeSpan.FromSeconds(2);
        }

        public event EventHandler<NetworkChangedEventArgs> Changed;

        /// <summary>
        /// Not debounced: this is the seed a caller asks for before the change
        /// stream is even running, and a re-provisioning decision must not wait a
        /// quiet interval to learn the current state.
        /// </summary>
        public bool IsNetworkAvailable
        {
            get
            {
                try
                {
                    return NetworkInterface.GetIsNetworkAvailable();
                }
                catch (NetworkInformationException)
                {
                    return false;
                }
            }
        }

        public void Start()
        {
            lock (_gate)
            {
                if (_started || _disposed) return;

                // Created disarmed: it fires only once Schedule gives it a due time.
                _timer = new System.Threading.Timer(
                    OnSettled,
                    null,
                    Timeout.Infinite,
                    Timeout.Infinite);

                _started = true;
            }

            // Subscribed after the gate is released. An event that arrives before _started is
            // visible is simply dropped.
            NetworkChange.NetworkAddressChanged += OnAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
        }

        public void Stop()
        {
            bool wasStarted;
            System.Threading.Timer timer;

            lock (_gate)
            {
                wasStarted = _started;
                // Cleared before unsubscribing, so events racing the unsubscription find the
                // watcher stopped and are dropped. A later Start can run again.
                _started = false;
            }

            if (!wasStarted) return;

            NetworkChange.NetworkAddressChanged -= OnAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;

            lock (_gate)
            {
                timer = _timer;
                _timer = null;
                _pendingCount = 0;
            }

            // Disposed outside the gate. A callback already queued rechecks _started and returns
            // without emitting.
            if (timer != null) timer.Dispose();
        }

        public void RequestReevaluation()
        {
            Schedule(NetworkChangeKind.Requested);
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
            }

            // With _disposed set first, a Start racing this call returns without subscribing
            // again.
            Stop();
            Changed = null;
        }

        private void OnAddressChanged(object sender, EventArgs e)
        {
            Schedule(NetworkChangeKind.AddressChanged);
        }

        private void OnAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            Schedule(NetworkChangeKind.AvailabilityChanged);
        }

        /// <summary>
        /// Counts the raw event and (re)starts the quiet window. Resetting the
        /// timer on every event is the whole of the debounce: the callback fires
        /// only once no event has arrived for the interval.
        /// </summary>
        private void Schedule(NetworkChangeKind kind)
        {
            lock (_gate)
            {
                if (!_started || _disposed || _timer == null) return;

                _pendingCount++;

                // Within one window AvailabilityChanged takes precedence over any other kind.
                // Otherwise a kind is recorded only while the pending kind is the enum default.
                if (kind == NetworkChangeKind.AvailabilityChanged
                    || _pendingKind == default(NetworkChangeKind))
                {
                    _pendingKind = kind;
                }

                // One-shot, and the due time restarts on every event. With 2 s debounce and events
                // at 0, 0.5 and 1.2 s, one event fires at 3.2 s with Coalesced 3.
                _timer.Change(_debounce, Timeout.InfiniteTimeSpan);
            }
        }

        private void OnSettled(object state)
        {
            NetworkChangeKind kind;
            int coalesced;

            lock (_gate)
            {
                // A zero count means nothing arrived since the last emit, or Stop reset the count.
                // Nothing is emitted, which keeps Coalesced at 1 or more.
                if (!_started || _disposed || _pendingCount == 0) return;

                kind = _pendingKind;
                coalesced = _pendingCount;
                _pendingCount = 0;
                _pendingKind = NetworkChangeKind.AddressChanged;
            }

            // Subscribers run without the gate held, so a handler can call back into the watcher
            // without contending for it.
            EventHandler<NetworkChangedEventArgs> handler = Changed;
            if (handler == null) return;

            try
            {
                // Availability is read at emit time, after the burst has settled, not when the
                // first raw event came.
                handler(this, new NetworkChangedEventArgs(kind, coalesced, IsNetworkAvailable));
            }
            catch (Exception)
            {
                // A handler that throws must not be able to wedge the change
                // stream for every subscriber behind it, and an exception
                // escaping a timer callback would end the process.
            }
        }
    }
}
