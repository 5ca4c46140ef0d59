using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Diagnostics.Logging;
using Brinoto.Diagnostics.Redaction;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// One client's session on the pipe.
    ///
    /// <para>A connection owns a reader thread — this one — and a writer thread. They
    /// are separate because a client that is slow to read must not be able to hold up
    /// event delivery to the others, and a client that sends faster than it reads must
    /// not be able to make the server queue unbounded responses.</para>
    ///
    /// <para>Events are queued and drained by the writer; requests are answered inline
    /// on the reader.</para>
    ///
    /// <para>Access control: the ACL on the pipe is the primary boundary and is applied
    /// when the instance is created. The check this class does once per connection
    /// impersonates the client and asks who it is — defence in depth.</para>
    /// </summary>
    internal sealed class IpcConnection : IEventTarget, IEventSubscriber, IDisposable
    {
        private readonly NamedPipeServerStream _stream;
        private readonly RequestDispatcher _dispatcher;
        private readonly IpcSecurityPolicy _policy;
        private readonly EventHub _hub;
        private readonly Logger _logger;

        private readonly object _topicGate = new object();
        private readonly HashSet<string> _topics = new HashSet<string>(StringComparer.Ordinal);

        private readonly Queue<QueuedEvent> _queue = new Queue<QueuedEvent>();
        private readonly object _queueGate = new object();
        private readonly ManualResetEventSlim _queueSignal = new ManualResetEventSlim(false);
        /// <summary>
        /// The limiter belongs to this connection, so one client's throttling never affects
        /// another's.
        /// </summary>
        private readonly RequestRateLimiter _limiter = new RequestRateLimiter();
        private readonly object _writeGate = new object();
        private Thread _writer;
        private volatile bool _closing;
        /// <summary>
        /// Counts events discarded because the queue was full; it is only logged when the
        /// connection closes.
        /// </summary>
        private int _droppedEvents;
        /// <summary>
        /// Stored as ticks so it can be read and written atomically across threads with
        /// Interlocked.
        /// </summary>
        private long _lastActivityTicks;

        internal IpcConnection(
            string connectionId,
            NamedPipeServerStream stream,
            RequestDispatcher dispatcher,
            IpcSecurityPolicy policy,
            EventHub hub,
            Logger logger)
        {
            ConnectionId = connectionId;
            _stream = stream;
            _dispatcher = dispatcher;
            _policy = policy;
            _hub = hub;
            _logger = logger;
            ClientIdentity = "unknown";
            // Activity starts at construction so a client that connects but never sends still has
            // a usable idle time.
            _lastActivityTicks = DateTime.UtcNow.Ticks;
        }

        /// <summary>The last time a request arrived on this connection.</summary>
        internal DateTime LastActivityUtc
        {
            get { return new DateTime(Interlocked.Read(ref _lastActivityTicks), DateTimeKind.Utc); }
        }

        /// <summary>
        /// Asks this connection to stop, from another thread. Closing the stream is what
        /// unblocks a reader that is waiting on the pipe — until that happens the thread
        /// is parked in a synchronous read and will not see a flag.
        /// </summary>
        internal void RequestClose()
        {
            // The flag is set before the stream is disposed so that the exceptions the reader then
            // hits are treated as a normal close.
            _closing = true;
            // Wakes the writer so it sees the closing flag without waiting out its 250 ms timeout.
            _queueSignal.Set();
            try
            {
                _stream.Dispose();
            }
            catch (IOException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        public string ConnectionId { get; private set; }
        internal string ClientIdentity { get; private set; }

        public IList<string> Topics
        {
            get
            {
                lock (_topicGate)
                {
                    // A copy is returned under the lock so callers can enumerate it while other
                    // threads change subscriptions.
                    return new List<string>(_topics);
                }
            }
        }

        internal int DroppedEvents
        {
            get { return _droppedEvents; }
        }

        public void Subscribe(string topic)
        {
            // Unknown topics are ignored silently here; the handler has already refused them with
            // an error.
            if (!IpcMethods.IsKnownTopic(topic))
            {
                return;
            }
            lock (_topicGate)
            {
                _topics.Add(topic);
            }
        }

        public void Unsubscribe(string topic)
        {
            lock (_topicGate)
            {
                _topics.Remove(topic);
            }
        }

        public bool IsSubscribedTo(string topic)
        {
            lock (_topicGate)
            {
                return _topics.Contains(topic);
            }
        }

        public void Enqueue(string topic, string payloadJson)
        {
            lock (_queueGate)
            {
                // The queue holds at most 256 events. When it is full the oldest is dropped, so a
                // client that does not read sees the most recent events rather than stalling the
                // hub.
                if (_queue.Count >= IpcLimits.MaximumQueuedEventsPerConnection)
                {
                    _queue.Dequeue();
                    Interlocked.Increment(ref _droppedEvents);
                }
                _queue.Enqueue(new QueuedEvent(topic, payloadJson));
            }
            // Signalled outside the lock; the writer takes the lock itself when it drains.
            _queueSignal.Set();
        }

        internal void Run()
        {
            try
            {
                // An unauthorised client gets no hub attachment and no writer thread; the finally
                // block still closes the pipe.
                if (!Authorize())
                {
                    return;
                }
                // The connection is attached to the hub only after authorisation, so events are
                // never queued for a refused client.
                _hub.Attach(this);
                _writer = new Thread(WriteLoop);
                // A background thread so a writer that is still running cannot keep the process
                // alive at shutdown.
                _writer.IsBackground = true;
                _writer.Name = "Brinoto IPC writer " + ConnectionId;
                _writer.Start();

                ReadLoop();
            }
            catch (IpcProtocolException ex)
            {
                _logger.Warning("IPC connection closed on a protocol violation", new[]
                {
                    new LogField("connectionId", ConnectionId),
                    new LogField("client", ClientIdentity),
                    new LogField("detail", ex.Message)
                });
            }
            catch (IOException)
            {
                // The client went away. This is the normal way a connection ends.
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                Close();
            }
        }

        private bool Authorize()
        {
            var identityName = "unknown";
            var authorized = false;
            try
            {
                // Impersonate only long enough to read the identity, then drop back —
                // otherwise this thread would handle request I/O as the client.
                _stream.RunAsClient(() =>
                {
                    using (var identity = WindowsIdentity.GetCurrent())
                    {
                        identityName = identity.Name ?? "unknown";
                        authorized = _policy.IsAuthorized(identity);
                    }
                });
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }

            ClientIdentity = identityName;
            if (!authorized)
            {
                // Deliberately not answered with a structured error: a client that is
                // not permitted has no business learning anything about the protocol.
                _logger.Warning("Refused an IPC connection from an account outside the security policy", new[]
                {
                    new LogField("connectionId", ConnectionId),
                    new LogField("client", identityName)
                });
                return false;
            }

            _logger.Information("IPC client connected", new[]
            {
                new LogField("connectionId", ConnectionId),
                new LogField("client", identityName)
            });
            return true;
        }

        private void ReadLoop()
        {
            // The loop also stops when a handler sets the closing flag, which ends the session
            // after the current frame.
            while (!_closing && _stream.IsConnected)
            {
                var frame = IpcFrameCodec.ReadFrame(_stream);
                if (frame == null)
                {
                    return; // client closed its end
                }
                // Activity is stamped before the frame is handled, so a slow handler does not make
                // the connection look idle.
                Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
                HandleFrame(frame);
            }
        }

        private void HandleFrame(string frame)
        {
            var envelope = IpcJson.TryDeserialize<IpcEnvelope>(frame);
            string detail;
            var rejection = IpcEnvelopeValidator.ValidateRequest(envelope, out detail);
            if (rejection != IpcRejectionReason.None)
            {
                _logger.Warning("Rejected an IPC message", new[]
                {
                    new LogField("connectionId", ConnectionId),
                    new LogField("client", ClientIdentity),
                    new LogField("reason", rejection),
                    new LogField("detail", detail)
                });
                // A frame that did not parse has no message id, so the error goes out
                // uncorrelated.
                SendError(envelope == null ? null : envelope.MessageId, MapRejection(rejection), detail);

                // A malformed envelope leaves the stream with no way to resync safely,
                // and a client speaking another protocol version cannot go on either,
                // so both end the session.
                if (rejection == IpcRejectionReason.ContractMajorMismatch
                    || rejection == IpcRejectionReason.Malformed)
                {
                    _closing = true;
                }
                return;
            }

            var method = envelope.Method;
            // Expensive methods draw from the limiter differently from cheap ones, so snapshot
            // requests cannot crowd out status polling.
            if (!_limiter.TryAcquire(_dispatcher.IsExpensive(method)))
            {
                _logger.Warning("Throttled an IPC request", new[]
                {
                    new LogField("connectionId", ConnectionId),
                    new LogField("client", ClientIdentity),
                    new LogField("method", method)
                });
                SendError(envelope.MessageId, ErrorCode.RateLimited,
                    "The request arrived faster than this method is answered.");
                return;
            }

            var context = new RequestContext(ConnectionId, ClientIdentity, this);
            var result = _dispatcher.Dispatch(method, envelope.Payload, context);

            if (result.Succeeded)
            {
                SendEnvelope(IpcEnvelope.CreateResponse(
                    envelope.MessageId, method, IpcJson.Serialize(result.Payload)));
            }
            else
            {
                // Handler failures go through SendError, so their technical detail is scrubbed
                // like any other error.
                SendError(envelope.MessageId, result.Error);
            }
        }

        private void WriteLoop()
        {
            try
            {
                while (!_closing)
                {
                    // The timed wait lets the loop recheck the closing flag at least every 250 ms
                    // even if no signal arrives.
                    _queueSignal.Wait(TimeSpan.FromMilliseconds(250));
                    // The signal is reset before draining, so an event enqueued during the drain
                    // sets it again and is not missed.
                    _queueSignal.Reset();

                    while (true)
                    {
                        QueuedEvent item;
                        lock (_queueGate)
                        {
                            if (_queue.Count == 0)
                            {
                                break;
                            }
                            // Only the dequeue holds the queue lock, so a slow pipe write never
                            // blocks Enqueue on the hub's thread.
                            item = _queue.Dequeue();
                        }
                        SendEnvelope(IpcEnvelope.CreateEvent(item.Topic, item.PayloadJson));
                    }
                }
            }
            catch (Exception)
            {
                // The reader or a blocked write will discover the dead pipe; nothing
                // useful can be done on this thread, and it must not throw.
            }
        }

        private void SendError(string correlationId, ErrorCode code, string technicalDetail)
        {
            SendError(correlationId, new BrinotoError(code, technicalDetail, null));
        }

        private void SendError(string correlationId, BrinotoError error)
        {
            var payload = new ErrorPayload
            {
                Code = (int)error.Code,
                UserMessageKey = error.UserMessageKey,
                RemedyKey = error.RemedyKey,
                // Scrubbed here because the pipe is an exit: an error that originated
                // outside this process passes through the handler chain on its way out.
                TechnicalDetail = SecretScrubber.Scrub(error.TechnicalDetail)
            };
            foreach (var pair in error.Arguments)
            {
                // Arguments are copied as given; only the technical detail is scrubbed.
                payload.Arguments[pair.Key] = pair.Value;
            }
            SendEnvelope(IpcEnvelope.CreateResponse(correlationId, "error", IpcJson.Serialize(payload)));
        }

        private void SendEnvelope(IpcEnvelope envelope)
        {
            try
            {
                // Replies from the reader and events from the writer share this lock so that their
                // frames never interleave on the pipe.
                lock (_writeGate)
                {
                    // The check runs inside the lock, so once closing is set no frame starts after
                    // a frame in progress.
                    if (_closing || !_stream.IsConnected)
                    {
                        return;
                    }
                    IpcFrameCodec.WriteFrame(_stream, IpcJson.Serialize(envelope));
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (IpcProtocolException ex)
            {
                // A response built by the handler was over the limit. Dropping it is
                // better than sending something the client is required to treat as a
                // protocol violation.
                _logger.Error("The service produced a message larger than the frame limit", new[]
                {
                    new LogField("connectionId", ConnectionId),
                    new LogField("method", envelope.Method),
                    new LogField("detail", ex.Message)
                });
            }
        }

        private static ErrorCode MapRejection(IpcRejectionReason reason)
        {
            switch (reason)
            {
                case IpcRejectionReason.ContractMajorMismatch:
                    return ErrorCode.IpcIncompatible;
                case IpcRejectionReason.PayloadTooLarge:
                    return ErrorCode.PayloadTooLarge;
                default:
                    return ErrorCode.MalformedPayload;
            }
        }

        private void Close()
        {
            _closing = true;
            _queueSignal.Set();
            _hub.Detach(this);
            // The dropped count is reported once per session rather than once per event, so the
            // log does not flood.
            if (_droppedEvents > 0)
            {
                _logger.Warning("Dropped events for a client that was not reading", new[]
                {
                    new LogField("connectionId", ConnectionId),
                    new LogField("client", ClientIdentity),
                    new LogField("dropped", _droppedEvents)
                });
            }
            var writer = _writer;
            _writer = null;
            if (writer != null && writer.IsAlive)
            {
                // The join is bounded at 2 s so that a writer blocked in a pipe write cannot hang
                // the reader's cleanup.
                writer.Join(TimeSpan.FromSeconds(2));
            }
            Dispose();
        }

        public void Dispose()
        {
            try
            {
                // Disconnect runs before Dispose; both may already have happened through
                // RequestClose, so their exceptions are swallowed.
                if (_stream.IsConnected)
                {
                    _stream.Disconnect();
                }
            }
            catch (IOException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            try
            {
                _stream.Dispose();
            }
            catch (IOException)
            {
            }
            _queueSignal.Dispose();
        }

        private struct QueuedEvent
        {
            internal QueuedEvent(string topic, string payloadJson)
            {
                Topic = topic;
                PayloadJson = payloadJson;
            }

            internal string Topic { get; private set; }
            internal string PayloadJson { get; private set; }
        }
    }
}
