/*
 * Runs the service's named-pipe control server. Start launches a listener thread that repeatedly
 * creates a secured pipe instance, publishes it as pending and blocks until a client connects. It
 * then takes a semaphore slot and hands the stream to an IpcConnection on a thread of its own. A
 * watchdog thread periodically asks connections idle past IpcLimits.IdleTimeout to close. Stop
 * sets the stopping flag, disposes the pending instance to release the blocked accept, joins the
 * listener, asks every tracked connection to close and waits for the live count to reach zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Pipes;
using System.Threading;
using Brinoto.Contracts.Transport;
using Brinoto.Diagnostics.Logging;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// The service's control pipe.
    /// </summary>
    ///
    /// <remarks>
    /// <para>One thread accepts connections. Each accepted connection gets a thread of its own, and a
    /// new pipe instance is created for the next client. The count is capped with a semaphore so a
    /// wedged client cannot grow the set of threads without limit.</para>
    ///
    /// <para>Named pipes are used because the client is already running as the interactive user; a TCP
    /// listener would open a local port and would need its own authentication. With this, the security
    /// descriptor on the pipe is the identity boundary.</para>
    ///
    /// <para>Nothing here waits on the watchdog: <see cref="Stop"/> closes the pending instance and the
    /// open connections, and waits only for the listener and the connections.</para>
    /// </remarks>
    public sealed class IpcServer : IDisposable
    {
        /// <summary>How often connections are swept for ones that went quiet.</summary>
        private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(15);

        private readonly string _pipeName;
        private readonly RequestDispatcher _dispatcher;
        private readonly IpcSecurityPolicy _policy;
        private readonly EventHub _hub;
        private readonly Logger _logger;
        private readonly int _maximumConnections;
        /// <summary>
        /// Each permit is one running connection: ListenLoop takes it after a client connects, and
        /// the connection thread's finally releases it, or ListenLoop's finally does when the
        /// hand-off never happens.
        /// </summary>
        private readonly SemaphoreSlim _slots;

        /// <summary>
        /// Guards _listener, _pending and the start/stop transitions; the connection list is locked
        /// on itself instead.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Counts connection threads that have entered and not yet left, so Stop can wait for them.
        /// </summary>
        private readonly CountdownState _live = new CountdownState();
        private readonly List<IpcConnection> _connections = new List<IpcConnection>();
        /// <summary>
        /// Set when the first pending instance is published and not reset in this class, so later
        /// waits return at once.
        /// </summary>
        private readonly ManualResetEventSlim _listening = new ManualResetEventSlim(false);
        private Thread _listener;
        private Thread _watchdog;
        /// <summary>
        /// The instance currently waiting for a client, kept so Stop can dispose it from another
        /// thread.
        /// </summary>
        private NamedPipeServerStream _pending;
        /// <summary>
        /// Volatile because the listener and watchdog loops read it without taking the lock.
        /// </summary>
        private volatile bool _stopping;
        private long _connectionCounter;

        public IpcServer(
            string pipeName,
            RequestDispatcher dispatcher,
            IpcSecurityPolicy policy,
            EventHub hub,
            Logger logger,
            int maximumConnections = IpcLimits.MaximumConcurrentConnections)
        {
            if (string.IsNullOrEmpty(pipeName)) { throw new ArgumentException("A pipe name is required.", "pipeName"); }
            if (dispatcher == null) { throw new ArgumentNullException("dispatcher"); }
            if (policy == null) { throw new ArgumentNullException("policy"); }
            if (hub == null) { throw new ArgumentNullException("hub"); }
            if (logger == null) { throw new ArgumentNullException("logger"); }
            // A zero count would build a semaphore that admits no client at all.
            if (maximumConnections <= 0) { throw new ArgumentOutOfRangeException("maximumConnections"); }

            _pipeName = pipeName;
            _dispatcher = dispatcher;
            _policy = policy;
            _hub = hub;
            _logger = logger.ForCategory("ipc");
            _maximumConnections = maximumConnections;
            _slots = new SemaphoreSlim(maximumConnections, maximumConnections);
        }

        public bool IsRunning
        {
            // Turns false as soon as Stop begins, even while threads are still finishing.
            get { return _listener != null && !_stopping; }
        }

        public string PipeName
        {
            get { return _pipeName; }
        }

        /// <summary>Begins accepting connections. Returns at once.</summary>
        public void Start()
        {
            lock (_gate)
            {
                // Stop clears _listener, so Start may be called again afterwards; resetting
                // _stopping lets the new loops run.
                if (_listener != null) { throw new InvalidOperationException("The server is already running."); }
                _stopping = false;
                _listener = new Thread(ListenLoop);
                _listener.IsBackground = true;
                _listener.Name = "Brinoto IPC listener";
                _listener.Start();

                _watchdog = new Thread(WatchdogLoop);
                _watchdog.IsBackground = true;
                _watchdog.Name = "Brinoto IPC watchdog";
                _watchdog.Start();
            }

            _logger.Information("IPC server started", new LogField("pipe", _pipeName),
                new LogField("maxConnections", _maximumConnections),
                new LogField("usersGroupResolved", _policy.UsersGroupResolved),
                new LogField("recordedAccounts", _policy.RecordedAccounts));

            if (!_policy.UsersGroupResolved && _policy.RecordedAccounts == 0)
            {
                _logger.Warning("Neither the Brinoto Users group nor any recorded account exists, so only administrators can connect. The installer creates both.");
            }
        }

        /// <summary>
        /// Waits until the first pipe instance exists, so a client can connect. False when it did
        /// not come up within the timeout.
        /// </summary>
        public bool WaitUntilListening(TimeSpan timeout)
        {
            return _listening.Wait(timeout);
        }

        /// <summary>Stops accepting and closes the open connections.</summary>
        public void Stop(TimeSpan timeout)
        {
            Thread listener;
            lock (_gate)
            {
                // Makes a second Stop, or a Stop before Start, a no-op.
                if (_listener == null) { return; }
                _stopping = true;
                listener = _listener;
                _listener = null;

                NamedPipeServerStream pending = _pending;
                _pending = null;
                // Disposing the pending instance is what unblocks the listener's WaitForConnection.
                if (pending != null)
                {
                    try { pending.Dispose(); }
                    catch (System.IO.IOException) { }
                }
            }

            if (listener != null && listener.IsAlive)
            {
                // The join is bounded; if the listener has not exited by then, Stop carries on
                // anyway.
                listener.Join(timeout);
            }

            CloseAllConnections();
            // Each wait is bounded separately, so Stop can take roughly twice the timeout in the
            // worst case.
            _live.Wait(timeout);

            _logger.Information("IPC server stopped", new LogField("pipe", _pipeName));
        }

        public void Dispose()
        {
            Stop(TimeSpan.FromSeconds(5));
            _slots.Dispose();
        }

        // -------------------------------------------------------------------

        private void ListenLoop()
        {
            while (!_stopping)
            {
                NamedPipeServerStream instance = null;
                var handedOff = false;
                var counted = false;

                try
                {
                    // A fresh instance each pass, because one server instance serves exactly one
                    // client.
                    instance = CreateInstance();
                    lock (_gate)
                    {
                        // Stop may have run between the loop test and creation; breaking here
                        // leaves the new instance to the finally block, which disposes it.
                        if (_stopping) { break; }
                        _pending = instance;
                        _listening.Set();
                    }

                    // Blocks until a client connects. Stop disposing the instance ends this wait
                    // with an exception caught below.
                    instance.WaitForConnection();

                    lock (_gate) { _pending = null; }
                    // A client that connected just as Stop began is dropped; the finally block
                    // disposes its instance.
                    if (_stopping) { break; }

                    // Waits up to two seconds for a free slot. On refusal, continue runs the
                    // finally block, which disposes the instance and so disconnects that client.
                    if (!_slots.Wait(TimeSpan.FromSeconds(2)))
                    {
                        _logger.Warning("Refused an IPC connection because the concurrency limit is reached",
                            new LogField("maxConnections", _maximumConnections));
                        continue;
                    }
                    // From here a failure before the hand-off must give the slot back, which the
                    // finally block does.
                    counted = true;

                    StartConnection(instance);
                    // After this the connection thread owns both the stream and the slot.
                    handedOff = true;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (System.IO.IOException exception)
                {
                    // A failed attempt is logged and the loop tries again with a new instance,
                    // unless stopping.
                    _logger.Warning("An IPC connection attempt failed", new LogField("detail", exception.Message));
                }
                catch (UnauthorizedAccessException exception)
                {
                    _logger.Error("The IPC pipe could not be created", new LogField("pipe", _pipeName),
                        new LogField("detail", exception.Message));
                    // Being denied the pipe is treated as permanent: the listener ends and creates
                    // no more instances.
                    break;
                }
                finally
                {
                    if (!handedOff)
                    {
                        if (counted) { _slots.Release(); }
                        if (instance != null)
                        {
                            try { instance.Dispose(); }
                            catch (System.IO.IOException) { }
                        }
                    }
                }
            }
        }

        private NamedPipeServerStream CreateInstance()
        {
            // MaxNumberOfServerInstances here is per name; the semaphore is what limits clients.
            const int BufferSize = 64 * 1024;
            // Every instance carries the policy's security descriptor, so Windows checks a
            // client's access when it opens the pipe; buffers are 64 KiB in each direction.
            return new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                BufferSize,
                BufferSize,
                _policy.CreatePipeSecurity());
        }

        private void StartConnection(NamedPipeServerStream stream)
        {
            // The counter starts at zero, so the first connection is "1", then "2"; invariant
            // formatting keeps the digits locale-free.
            var connectionId = Interlocked.Increment(ref _connectionCounter)
                .ToString(CultureInfo.InvariantCulture);

            var connection = new IpcConnection(connectionId, stream, _dispatcher, _policy, _hub, _logger);

            // Counted before the thread starts, so Stop's wait includes it even if the thread has
            // not run yet; the finally block balances it.
            _live.Enter();
            // Listed before the thread starts so the watchdog and CloseAllConnections can already
            // reach it.
            lock (_connections) { _connections.Add(connection); }

            var thread = new Thread(() =>
            {
                // Catching everything keeps a failing connection from ending the process through
                // an unhandled thread exception.
                try { connection.Run(); }
                catch (Exception exception)
                {
                    _logger.Error("An IPC connection thread failed", exception);
                }
                finally
                {
                    // Cleanup order: leave the list, drop the live count, then free the slot for
                    // the next client.
                    lock (_connections) { _connections.Remove(connection); }
                    _live.Leave();
                    _slots.Release();
                }
            });
            thread.IsBackground = true;
            thread.Name = "Brinoto IPC connection " + connectionId;
            thread.Start();
        }

        /// <summary>A client that stays idle too long is closed rather than kept forever.</summary>
        private void WatchdogLoop()
        {
            while (!_stopping)
            {
                // Sleeps first, so after Stop this thread can linger up to one interval before it
                // notices; Stop does not wait for it.
                Thread.Sleep(WatchdogInterval);
                if (_stopping) { return; }

                // With a 300-second timeout, a connection last active 301 seconds ago falls before
                // the cutoff and is closed; one active 299 seconds ago is kept.
                var cutoff = DateTime.UtcNow - IpcLimits.IdleTimeout;
                var idle = new List<IpcConnection>();
                // Only collects under the lock; RequestClose runs outside it, because closing
                // connections remove themselves under the same lock.
                lock (_connections)
                {
                    foreach (var connection in _connections)
                    {
                        if (connection.LastActivityUtc < cutoff) { idle.Add(connection); }
                    }
                }

                foreach (var connection in idle)
                {
                    _logger.Information("Closing an idle IPC connection", new LogField("connectionId", connection.ConnectionId),
                        new LogField("client", connection.ClientIdentity));
                    connection.RequestClose();
                }
            }
        }

        private void CloseAllConnections()
        {
            IpcConnection[] snapshot;
            // Snapshot for the same reason: RequestClose is called without holding the list lock.
            lock (_connections) { snapshot = _connections.ToArray(); }
            foreach (var connection in snapshot) { connection.RequestClose(); }
        }

        /// <summary>
        /// A bounded wait for a count of outstanding work to drop to zero.
        /// </summary>
        private sealed class CountdownState
        {
            private readonly object _gate = new object();
            private int _count;

            internal void Enter()
            {
                lock (_gate) { _count++; }
            }

            internal void Leave()
            {
                lock (_gate)
                {
                    _count--;
                    // Wakes Stop's waiter once the last connection thread has left.
                    if (_count <= 0) { Monitor.PulseAll(_gate); }
                }
            }

            internal void Wait(TimeSpan timeout)
            {
                lock (_gate)
                {
                    // Returns at once when nothing is live; otherwise waits once, until the count
                    // reaches zero or the timeout expires.
                    if (_count <= 0) { return; }
                    Monitor.Wait(_gate, timeout);
                }
            }
        }
    }
}
