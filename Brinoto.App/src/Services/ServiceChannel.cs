using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;

namespace Brinoto.App.Services
{
    /// <summary>
    /// The pipe to the service, kept open from a background thread.
    ///
    /// A lost connection is retried every few seconds with a new <see cref="IpcClient"/>, because
    /// a client whose connection dropped refuses to connect again. After each connect the channel
    /// subscribes to the topics the window follows, and while connected it sends a ping now and
    /// then so the service's idle limit never closes a quiet window's connection.
    /// </summary>
    public sealed class ServiceChannel : IServiceChannel, IDisposable
    {
        public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(3);

        /// <summary>Well inside the service's five-minute idle limit.</summary>
        public static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(60);

        private static readonly string[] Topics =
        {
            IpcMethods.TopicConnection, IpcMethods.TopicProfiles, IpcMethods.TopicUpdate
        };

        private readonly object _gate = new object();
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly TaskCompletionSource<bool> _firstAttempt = new TaskCompletionSource<bool>();
        private IpcClient _client;
        private Thread _worker;
        private volatile bool _disposed;
        private int _state = (int)ServiceLinkState.Connecting;
        private long _lastTrafficTicks;

        public ServiceLinkState LinkState
        {
            get { return (ServiceLinkState)Volatile.Read(ref _state); }
        }

        public event EventHandler LinkStateChanged;

        public event EventHandler<ServiceEventArgs> ServiceEvent;

        /// <summary>Starts the background connect loop. A second call does nothing.</summary>
        public void Start()
        {
            lock (_gate)
            {
                if (_worker != null || _disposed)
                {
                    return;
                }
                _worker = new Thread(Run);
                _worker.IsBackground = true;
                _worker.Name = "Brinoto service link";
                _worker.Start();
            }
        }

        public void RetryNow()
        {
            if (!_disposed)
            {
                _wake.Set();
            }
        }

        public async Task<ServiceCallResult<T>> CallAsync<T>(string method, object payload = null, TimeSpan? timeout = null)
            where T : class
        {
            // Calls made at start-up wait for the first attempt, so the first loads do not fail
            // merely because the pipe was still opening.
            await _firstAttempt.Task.ConfigureAwait(false);

            IpcClient client = Volatile.Read(ref _client);
            if (client == null || !client.IsConnected)
            {
                RetryNow();
                return ServiceCallResult<T>.Failure(LinkState == ServiceLinkState.Incompatible
                    ? ErrorInfo.Incompatible()
                    : ErrorInfo.Unavailable());
            }

            IpcEnvelope reply;
            try
            {
                reply = await Task.Run(() => client.Invoke(method, payload, timeout)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return ServiceCallResult<T>.Failure(ErrorInfo.TimedOut());
            }
            catch (IpcProtocolException)
            {
                RetryNow();
                return ServiceCallResult<T>.Failure(ErrorInfo.Unavailable());
            }
            catch (IOException)
            {
                RetryNow();
                return ServiceCallResult<T>.Failure(ErrorInfo.Unavailable());
            }
            catch (ObjectDisposedException)
            {
                RetryNow();
                return ServiceCallResult<T>.Failure(ErrorInfo.Unavailable());
            }
            Touch();

            ServiceCallResult<T> result = Interpret<T>(reply);
            if (!result.Succeeded && result.Error.Code == ErrorInfo.Incompatible().Code)
            {
                SetState(ServiceLinkState.Incompatible);
            }
            return result;
        }

        /// <summary>
        /// Reads one response: an <c>error</c> reply becomes its <see cref="ErrorInfo"/>, a payload
        /// that is present but does not decode as <typeparamref name="T"/> counts as a contract the
        /// window does not speak.
        /// </summary>
        internal static ServiceCallResult<T> Interpret<T>(IpcEnvelope reply) where T : class
        {
            if (reply == null)
            {
                return ServiceCallResult<T>.Failure(ErrorInfo.Unavailable());
            }
            if (string.Equals(reply.Method, IpcMethods.Error, StringComparison.Ordinal))
            {
                return ServiceCallResult<T>.Failure(ReadError(reply.Payload));
            }
            if (string.IsNullOrEmpty(reply.Payload))
            {
                return ServiceCallResult<T>.Success(null);
            }
            T value = IpcJson.TryDeserialize<T>(reply.Payload);
            return value == null
                ? ServiceCallResult<T>.Failure(ErrorInfo.Incompatible())
                : ServiceCallResult<T>.Success(value);
        }

        /// <summary>
        /// The code name is the message key without its <c>Error_</c> prefix, which is how the
        /// service builds the key from its error code. The service's own contract refusal becomes
        /// the window's incompatibility.
        /// </summary>
        internal static ErrorInfo ReadError(string payload)
        {
            ErrorPayload error = IpcJson.TryDeserialize<ErrorPayload>(payload);
            if (error == null)
            {
                return ErrorInfo.Incompatible();
            }
            const string prefix = "Error_";
            string codeName = error.UserMessageKey != null
                && error.UserMessageKey.StartsWith(prefix, StringComparison.Ordinal)
                && error.UserMessageKey.Length > prefix.Length
                ? error.UserMessageKey.Substring(prefix.Length)
                : null;
            if (string.Equals(codeName, "IpcIncompatible", StringComparison.Ordinal))
            {
                return ErrorInfo.Incompatible();
            }
            var info = new ErrorInfo(error.Code, codeName, error.TechnicalDetail);
            if (error.Arguments != null)
            {
                foreach (KeyValuePair<string, string> pair in error.Arguments)
                {
                    info.Arguments[pair.Key] = pair.Value;
                }
            }
            return info;
        }

        private void Run()
        {
            while (!_disposed)
            {
                IpcClient client = Volatile.Read(ref _client);
                TimeSpan wait;
                if (client == null || !client.IsConnected)
                {
                    if (client != null)
                    {
                        Drop(client);
                    }
                    Attempt();
                    _firstAttempt.TrySetResult(true);
                    wait = LinkState == ServiceLinkState.Connected ? KeepAliveInterval : RetryInterval;
                }
                else
                {
                    if (IdleFor() >= KeepAliveInterval)
                    {
                        KeepAlive(client);
                    }
                    wait = KeepAliveInterval;
                }
                _wake.WaitOne(wait);
            }
        }

        private void Attempt()
        {
            var client = new IpcClient();
            try
            {
                client.Connect(ConnectTimeout);
                // Hooked before subscribing, so no event sent right after the subscription is lost.
                client.EventReceived += OnEventReceived;
                client.Disconnected += OnDisconnected;

                var request = new SubscriptionRequest();
                foreach (string topic in Topics)
                {
                    request.Topics.Add(topic);
                }
                ServiceCallResult<SubscriptionResponse> subscribed =
                    Interpret<SubscriptionResponse>(client.Invoke(IpcMethods.EventsSubscribe, request));
                if (!subscribed.Succeeded)
                {
                    client.Dispose();
                    SetState(subscribed.Error.Code == ErrorInfo.Incompatible().Code
                        ? ServiceLinkState.Incompatible
                        : ServiceLinkState.Unavailable);
                    return;
                }

                Touch();
                if (_disposed)
                {
                    client.Dispose();
                    return;
                }
                Volatile.Write(ref _client, client);
                SetState(ServiceLinkState.Connected);
            }
            catch (TimeoutException)
            {
                Fail(client);
            }
            catch (IOException)
            {
                Fail(client);
            }
            catch (IpcProtocolException)
            {
                Fail(client);
            }
            catch (UnauthorizedAccessException)
            {
                // The pipe's access list admits only members of the Brinoto Users group.
                Fail(client);
            }
        }

        private void Fail(IpcClient client)
        {
            client.Dispose();
            SetState(ServiceLinkState.Unavailable);
        }

        private void Drop(IpcClient client)
        {
            Interlocked.CompareExchange(ref _client, null, client);
            client.EventReceived -= OnEventReceived;
            client.Disconnected -= OnDisconnected;
            client.Dispose();
        }

        private void KeepAlive(IpcClient client)
        {
            try
            {
                client.Invoke(IpcMethods.Ping, new PingRequest { Nonce = Guid.NewGuid().ToString("N") });
                Touch();
            }
            catch (TimeoutException)
            {
            }
            catch (IOException)
            {
            }
            catch (IpcProtocolException)
            {
                // A dropped connection raises Disconnected, which starts the reconnect.
            }
        }

        private void OnEventReceived(object sender, IpcEventArgs e)
        {
            EventHandler<ServiceEventArgs> handler = ServiceEvent;
            if (handler != null)
            {
                handler(this, new ServiceEventArgs(e.Topic, e.Payload));
            }
        }

        /// <summary>
        /// Raised on the lost client's reader thread, so the client is disposed by the loop rather
        /// than here, where its Dispose would wait for this very thread.
        /// </summary>
        private void OnDisconnected(object sender, EventArgs e)
        {
            if (!ReferenceEquals(sender, Volatile.Read(ref _client)) || _disposed)
            {
                return;
            }
            SetState(ServiceLinkState.Unavailable);
            _wake.Set();
        }

        private void SetState(ServiceLinkState state)
        {
            int previous = Interlocked.Exchange(ref _state, (int)state);
            if (previous == (int)state)
            {
                return;
            }
            EventHandler handler = LinkStateChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void Touch()
        {
            Interlocked.Exchange(ref _lastTrafficTicks, DateTime.UtcNow.Ticks);
        }

        private TimeSpan IdleFor()
        {
            return TimeSpan.FromTicks(DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastTrafficTicks));
        }

        public void Dispose()
        {
            Thread worker;
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                worker = _worker;
            }
            _wake.Set();
            if (worker != null)
            {
                // The loop may be inside a connect attempt, which ends within its timeout.
                worker.Join(ConnectTimeout + ConnectTimeout);
            }
            IpcClient client = Interlocked.Exchange(ref _client, null);
            if (client != null)
            {
                client.EventReceived -= OnEventReceived;
                client.Disconnected -= OnDisconnected;
                client.Dispose();
            }
            _firstAttempt.TrySetResult(false);
        }
    }
}
