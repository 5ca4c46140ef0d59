using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.IO.Pipes;
using System.Threading;
using Brinoto.Contracts.Messages;
using Newtonsoft.Json;

namespace Brinoto.Contracts {
  /** Whether a state permits the user to run a repair. */
  public static class ConnectionStates {
    public static bool AllowsManualRepair(ConnectionState state) {
      // Every state not listed here returns false, including any state added to the enum later.
      switch (state) {
      case ConnectionState.Disconnected:
      case ConnectionState.Failed:
      case ConnectionState.RecoveryRequired:
        return true;

      default:
        return false;
      }
    }

    /** Connected and Degraded are the two states with a live, usable connection. */
    public static bool IsUsable(ConnectionState state) {
      return state == ConnectionState.Connected || state == ConnectionState.Degraded;
    }

    /** Whether a connection is starting, stopping, or reconnecting. */
    public static bool IsInFlight(ConnectionState state) {
      // States not listed here, including any added later, count as not in flight.
      switch (state) {
      case ConnectionState.Preparing:
      case ConnectionState.Preflighting:
      case ConnectionState.Disconnecting:
      case ConnectionState.Recovering:
      case ConnectionState.StartingEngine:
      case ConnectionState.WaitingForEngine:
      case ConnectionState.PreparingNetwork:
      case ConnectionState.StartingTunnel:
      case ConnectionState.ConfiguringRoutes:
      case ConnectionState.ConfiguringDns:
      case ConnectionState.Verifying:
      case ConnectionState.Reconnecting:
        return true;

      default:
        return false;
      }
    }
  }
}
namespace Brinoto.Contracts.Transport {
  /** Raised for every event the service pushes on a subscribed connection. */
  public sealed class IpcEventArgs : EventArgs {
    /// <summary>
    /// IpcClient never passes an empty topic, since it drops such events. Payload may be null.
    /// </summary>
    public IpcEventArgs(String topic, String payload) {
      this.Topic = topic;
      this.Payload = payload;
    }

    public String Topic { get; private set; }

    public String Payload { get; private set; }
  }

  /**
   * Client side of the contract's named-pipe transport.
   *
   * One instance owns one pipe connection. Requests may be issued from any
   * thread; writes to the shared stream are serialized through a private gate
   * so concurrent callers cannot interleave frames. Dispose closes the stream
   * and fails every pending request. Events are delivered on the reader
   * thread, never on a UI thread.
   */
  public sealed class IpcClient : IDisposable {
    private readonly String server;
    private readonly String pipeName;
    private readonly Object writeGate = new Object();
    private readonly Dictionary<String, PendingRequest> pending =
        new Dictionary<String, PendingRequest>(StringComparer.Ordinal);

    private NamedPipeClientStream stream;
    private Thread reader;
    private volatile Boolean closing;

    public IpcClient()
      : this(IpcEndpoint.LocalServer, IpcEndpoint.DefaultPipeName) {
    }

    public IpcClient(String server, String pipeName) {
      if (String.IsNullOrEmpty(server)) {
        throw new ArgumentException("A server is required.", "server");
      }
      if (String.IsNullOrEmpty(pipeName)) {
        throw new ArgumentException("A pipe name is required.", "pipeName");
      }
      this.server = server;
      this.pipeName = pipeName;
    }

    /** Raised for every event; delivered on the reader thread. */
    public event EventHandler<IpcEventArgs> EventReceived;

    /**
     * Raised once when the connection is lost rather than closed deliberately
     * by this client.
     */
    public event EventHandler Disconnected;

    /** True while the pipe connection is open. */
    public Boolean IsConnected {
      get {
        NamedPipeClientStream current = this.stream;
        // Reports false as soon as Dispose starts, even if the pipe itself has not yet closed.
        return current != null && current.IsConnected && !this.closing;
      }
    }

    /** Opens the pipe and starts the reader thread. */
    public void Connect(TimeSpan timeout) {
      // This blocks a second Connect only while a stream is held. Once Dispose has cleared the
      // field, the check passes again.
      if (this.stream != null) {
        throw new InvalidOperationException("The client is already connected.");
      }
      // Identification lets the service learn the caller's identity but not act as the caller.
      NamedPipeClientStream candidate = new NamedPipeClientStream(
          this.server, this.pipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
          TokenImpersonationLevel.Identification);
      try {
        // The timeout is passed as whole milliseconds, so 5 seconds becomes 5000. On timeout or
        // I/O failure the candidate is disposed and the stream field stays null, so Connect can be
        // called again.
        candidate.Connect((Int32)timeout.TotalMilliseconds);
      } catch (TimeoutException) {
        candidate.Dispose();
        throw;
      } catch (IOException) {
        candidate.Dispose();
        throw;
      }

      // The field is assigned only after a successful connect, so IsConnected and Invoke never see
      // an unconnected pipe.
      this.stream = candidate;
      this.closing = false;
      this.reader = new Thread(this.ReadLoop);
      this.reader.IsBackground = true;
      this.reader.Name = "Brinoto IPC reader";
      this.reader.Start();
    }

    /**
     * Sends a request and waits for its correlated response.
     *
     * Safe to call from any thread. Throws TimeoutException when no response
     * arrives, and IpcProtocolException when the client is not connected or
     * the connection drops mid-request.
     */
    public IpcEnvelope Invoke(String method, Object payload, TimeSpan? timeout = null) {
      // The field is read into a local once, because Dispose on another thread can null it between
      // the check and the write.
      NamedPipeClientStream current = this.stream;
      if (current == null || !current.IsConnected) {
        throw new IpcProtocolException("The client is not connected.");
      }

      IpcEnvelope request = IpcEnvelope.CreateRequest(method,
          payload == null ? null : IpcJson.Serialize(payload));
      PendingRequest pendingRequest = new PendingRequest();

      lock (this.pending) {
        // The entry is registered before the frame is written. A response that arrives before
        // WaitOne starts still finds its waiter, whereas registering after the write could let
        // Dispatch discard it as unknown.
        this.pending[request.MessageId] = pendingRequest;
      }
      try {
        // The gate covers only the write, not the wait, so other callers can send while this one
        // waits for its response.
        lock (this.writeGate) {
          IpcFrameCodec.WriteFrame(current, IpcJson.Serialize(request));
        }

        TimeSpan effectiveTimeout = timeout ?? IpcLimits.DefaultRequestTimeout;
        // For example: "No response to 'ping' within 30 seconds." with the default timeout.
        if (!pendingRequest.Completed.WaitOne(effectiveTimeout)) {
          throw new TimeoutException(String.Format(
              System.Globalization.CultureInfo.InvariantCulture,
              "No response to '{0}' within {1} seconds.",
              method, effectiveTimeout.TotalSeconds));
        }
        if (pendingRequest.Failure != null) {
          // Failure is set only by FailAllPending, which writes it before signalling. A request
          // released by Dispose or by a lost connection therefore throws here instead of returning
          // a null Response.
          throw new IpcProtocolException(pendingRequest.Failure);
        }
        return pendingRequest.Response;
      } finally {
        // Removing the entry on every exit, including a timeout, means a late response finds no
        // waiter. Dispatch then drops it rather than leaving it in the table.
        lock (this.pending) {
          this.pending.Remove(request.MessageId);
        }
      }
    }

    /**
     * Sends a request and deserializes its payload as T.
     *
     * Returns null when the response payload is missing or does not
     * deserialize as T; throws the same transport exceptions as Invoke.
     */
    public T InvokeFor<T>(String method, Object payload, TimeSpan? timeout = null) where T : class {
      IpcEnvelope response = this.Invoke(method, payload, timeout);
      // Null is returned both for an absent payload and for one that fails strict decoding as T,
      // so callers cannot tell the two apart.
      return IpcJson.TryDeserialize<T>(response.Payload);
    }

    /** Closes the pipe and stops the reader thread. Safe to call more than once. */
    public void Dispose() {
      // Set before the stream is disposed so that the reader's finally block sees a deliberate
      // close. It then neither raises Disconnected nor fails pending requests with the loss
      // reason.
      this.closing = true;
      NamedPipeClientStream current = this.stream;
      this.stream = null;
      if (current != null) {
        try {
          // Disposing the stream is what releases a reader thread blocked in Read. That thread
          // then leaves through its IOException or ObjectDisposedException handler.
          current.Dispose();
        } catch (IOException) {
        }
      }
      this.FailAllPending("The client was disposed.");
      Thread readerThread = this.reader;
      this.reader = null;
      if (readerThread != null && readerThread.IsAlive) {
        // The join is bounded at two seconds. If the reader has not finished by then, Dispose
        // returns anyway, and being a background thread it does not keep the process alive.
        readerThread.Join(TimeSpan.FromSeconds(2));
      }
    }

    private void ReadLoop() {
      try {
        while (!this.closing) {
          NamedPipeClientStream current = this.stream;
          if (current == null || !current.IsConnected) {
            break;
          }
          String frame = IpcFrameCodec.ReadFrame(current);
          if (frame == null) {
            break;
          }
          this.Dispatch(frame);
        }
      } catch (IpcProtocolException) {
        // The stream cannot be resynchronized after a bad frame, so the connection is closed.
        NamedPipeClientStream current = this.stream;
        if (current != null) {
          try {
            current.Dispose();
          } catch (IOException) {
          }
        }
      } catch (IOException) {
      } catch (ObjectDisposedException) {
      } finally {
        // Only an unplanned end reaches callers. Pending requests fail with the loss reason, and
        // Disconnected is raised once, from this thread.
        if (!this.closing) {
          this.FailAllPending("The connection to the service was lost.");
          EventHandler handler = this.Disconnected;
          if (handler != null) {
            handler(this, EventArgs.Empty);
          }
        }
      }
    }

    private void Dispatch(String frame) {
      IpcEnvelope envelope = IpcJson.TryDeserialize<IpcEnvelope>(frame);
      if (envelope == null) {
        // An undecodable frame ends the read loop through its IpcProtocolException handler. That
        // handler fails all pending requests and raises Disconnected.
        throw new IpcProtocolException("The service sent a frame that did not decode.");
      }

      if (envelope.Kind == IpcMessageKind.Event) {
        EventHandler<IpcEventArgs> handler = this.EventReceived;
        // Events without a topic are dropped. Handlers run on this reader thread, so a slow
        // handler delays every later response.
        if (handler != null && !String.IsNullOrEmpty(envelope.Method)) {
          handler(this, new IpcEventArgs(envelope.Method, envelope.Payload));
        }
        return;
      }

      // Anything that is neither an event nor a response with a correlation id is ignored. So is a
      // response whose request has already timed out or was never sent by this client.
      if (envelope.Kind != IpcMessageKind.Response || String.IsNullOrEmpty(envelope.CorrelationId)) {
        return;
      }
      PendingRequest pendingRequest;
      lock (this.pending) {
        if (!this.pending.TryGetValue(envelope.CorrelationId, out pendingRequest)) {
          return;
        }
      }
      // Response is assigned before the event is set, so the waiting thread can read it once
      // WaitOne returns.
      pendingRequest.Response = envelope;
      pendingRequest.Completed.Set();
    }

    private void FailAllPending(String reason) {
      List<PendingRequest> waiting;
      lock (this.pending) {
        // Entries are copied and cleared under the lock, then signalled outside it. Woken Invoke
        // calls can then take the lock in their finally blocks without waiting on this loop.
        waiting = new List<PendingRequest>(this.pending.Values);
        this.pending.Clear();
      }
      foreach (PendingRequest request in waiting) {
        request.Failure = reason;
        request.Completed.Set();
      }
    }

    private sealed class PendingRequest {
      internal IpcEnvelope Response;
      internal String Failure;
      internal System.Threading.ManualResetEvent Completed = new System.Threading.ManualResetEvent(false);
    }
  }
}
namespace Brinoto.Contracts.Transport {
  /** Named pipe instance naming and well-known location for the service. */
  public static class IpcEndpoint {
    /** The instance name the packaged service listens on by default. */
    public const String DefaultPipeName = "Brinoto.Service";

    /** The local machine. */
    public const String LocalServer = ".";

    /** Returns a pipe name scoped to a single owner, so concurrent sessions do not share an instance. */
    public static String CreateInstanceName(String suffix) {
      if (String.IsNullOrEmpty(suffix)) {
        throw new ArgumentException("A suffix is required.", "suffix");
      }
      // For the suffix "S1" this gives "Brinoto.Service.S1".
      return DefaultPipeName + "." + suffix;
    }
  }
}
namespace Brinoto.Contracts.Transport {
  /** Validation for inbound envelopes, kept free of transport and policy logic. */
  public static class IpcEnvelopeValidator {
    /**
     * Checks a decoded envelope for shape errors. Returns
     * IpcRejectionReason.None when it is well formed.
     */
    public static IpcRejectionReason ValidateRequest(IpcEnvelope envelope, out String detail) {
      // Every rejecting path sets detail, so it stays empty only when the result is None.
      detail = String.Empty;

      if (envelope == null) {
        detail = "The frame did not decode into an envelope.";
        return IpcRejectionReason.Malformed;
      }

      // The major version is checked before any other field. A client on another major version is
      // told about the version rather than about whichever field fails first.
      if (envelope.ContractMajor != ContractVersion.Major) {
        detail = String.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "The client speaks contract major {0}; this service speaks {1}.",
            envelope.ContractMajor, ContractVersion.Major);
        return IpcRejectionReason.ContractMajorMismatch;
      }

      // Json.NET accepts any integer for an enum, so undefined values are caught here. Unknown
      // is a defined member and is rejected explicitly.
      if (!Enum.IsDefined(typeof(IpcMessageKind), envelope.Kind)
          || envelope.Kind == IpcMessageKind.Unknown) {
        detail = "The message kind is missing or not a defined value.";
        return IpcRejectionReason.InvalidKind;
      }
      if (envelope.Kind != IpcMessageKind.Request) {
        detail = "A client may only send requests; received " + envelope.Kind + ".";
        return IpcRejectionReason.UnexpectedKind;
      }

      if (String.IsNullOrEmpty(envelope.MessageId)
          || envelope.MessageId.Length > IpcLimits.MaximumMessageIdLength) {
        detail = "The message identifier is missing or exceeds the length limit.";
        return IpcRejectionReason.InvalidMessageId;
      }
      // A request need not carry a correlation id. When one is present, only its length is
      // checked.
      if (envelope.CorrelationId != null
          && envelope.CorrelationId.Length > IpcLimits.MaximumMessageIdLength) {
        detail = "The correlation identifier exceeds the length limit.";
        return IpcRejectionReason.InvalidMessageId;
      }

      if (String.IsNullOrEmpty(envelope.Method)
          || envelope.Method.Length > IpcLimits.MaximumMethodLength) {
        detail = "The method name is missing or exceeds the length limit.";
        return IpcRejectionReason.UnknownMethod;
      }
      // The set holds request methods only. The error method and event topic names are rejected
      // here as UnknownMethod.
      if (!IpcMethods.IsKnownMethod(envelope.Method)) {
        detail = "The method is not defined by this contract.";
        return IpcRejectionReason.UnknownMethod;
      }

      // Length counts UTF-16 characters; the byte limit on the whole frame is applied by
      // IpcFrameCodec.
      if (envelope.Payload != null
          && envelope.Payload.Length > IpcLimits.MaximumFrameBytes) {
        detail = "The payload exceeds the frame limit.";
        return IpcRejectionReason.PayloadTooLarge;
      }

      return IpcRejectionReason.None;
    }
  }
}
namespace Brinoto.Contracts.Transport {
  /**
   * Length-delimited frame codec.
   *
   * A frame is a four byte big-endian unsigned length followed by that many
   * bytes of UTF-8 JSON. A length of zero is invalid. Frames larger than
   * IpcLimits.MaximumFrameBytes are rejected before their bodies are buffered
   * so a hostile length cannot force a large allocation.
   */
  public static class IpcFrameCodec {
    /** Frames are JSON text, so a strict UTF-8 encoding that fails on bad bytes is required. */
    private static readonly System.Text.UTF8Encoding Utf8 =
        new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /** Writes one frame. Callers sharing a stream across threads must serialize themselves. */
    public static void WriteFrame(System.IO.Stream stream, String json) {
      if (stream == null) {
        throw new ArgumentNullException("stream");
      }
      if (json == null) {
        throw new ArgumentNullException("json");
      }
      byte[] body = Utf8.GetBytes(json);
      if (body.Length > IpcLimits.MaximumFrameBytes) {
        throw new IpcProtocolException(String.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "The frame is {0} bytes; the maximum is {1}.",
            body.Length, IpcLimits.MaximumFrameBytes));
      }

      byte[] frame = new byte[IpcLimits.FramePrefixBytes + body.Length];
      // Big-endian prefix: a 300-byte body is preceded by 00 00 01 2C.
      frame[0] = (byte)(body.Length >> 24);
      frame[1] = (byte)(body.Length >> 16);
      frame[2] = (byte)(body.Length >> 8);
      frame[3] = (byte)(body.Length);
      Buffer.BlockCopy(body, 0, frame, IpcLimits.FramePrefixBytes, body.Length);
      // Prefix and body go out in one Write call from one buffer, so a caller holding a lock
      // around this call emits the frame contiguously.
      stream.Write(frame, 0, frame.Length);
    }

    /**
     * Reads one frame, returning null at a clean end of stream.
     *
     * A stream that ends part way through the length prefix or the body is a
     * truncated frame, which throws rather than returning null: end of stream
     * before any byte of a frame is the only clean termination.
     *
     * Throws IpcProtocolException for a zero, oversized, truncated, or
     * non-UTF-8 frame. The stream is not resynchronized after a throw, so the
     * owner must close a connection that produced one.
     */
    public static String ReadFrame(System.IO.Stream stream) {
      if (stream == null) {
        throw new ArgumentNullException("stream");
      }

      byte[] prefix = new byte[IpcLimits.FramePrefixBytes];
      // A clean end is permitted only here, between frames. The body read below passes false, so
      // an end of stream there always counts as truncation.
      int prefixRead = ReadExactly(stream, prefix, 0, prefix.Length, allowCleanEof: true);
      if (prefixRead == 0) {
        return null;
      }
      if (prefixRead != prefix.Length) {
        throw new IpcProtocolException("The stream ended in the middle of a frame length prefix.");
      }

      // Assembled in a long so that a first byte of 0x80 or more cannot make the length negative.
      // Prefix 00 00 01 2C gives 300, and the largest prefix gives 4,294,967,295, which the
      // maximum check below rejects. Only zero can fail the positivity test.
      long length = ((long)prefix[0] << 24) | ((long)prefix[1] << 16)
          | ((long)prefix[2] << 8) | prefix[3];
      if (length <= 0) {
        throw new IpcProtocolException(String.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "The frame length {0} is not positive.", length));
      }
      if (length > IpcLimits.MaximumFrameBytes) {
        throw new IpcProtocolException(String.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "The declared frame length {0} exceeds the maximum of {1}.",
            length, IpcLimits.MaximumFrameBytes));
      }

      // This allocation is bounded only because the declared length was checked against
      // MaximumFrameBytes first. Moving that check after this line would let a declared length of
      // up to about 4 GiB drive the allocation.
      byte[] body = new byte[length];
      int bodyRead = ReadExactly(stream, body, 0, body.Length, allowCleanEof: false);
      if (bodyRead != body.Length) {
        throw new IpcProtocolException(String.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "The stream ended after {0} of {1} frame bytes.", bodyRead, body.Length));
      }

      try {
        // Utf8 was built to throw on invalid bytes, so a corrupt body raises
        // DecoderFallbackException instead of being decoded with replacement characters.
        return Utf8.GetString(body);
      } catch (System.Text.DecoderFallbackException error) {
        throw new IpcProtocolException("The frame body is not valid UTF-8.", error);
      }
    }

    private static int ReadExactly(System.IO.Stream stream, byte[] buffer, int offset, int count,
        Boolean allowCleanEof) {
      int total = 0;
      while (total < count) {
        int read = stream.Read(buffer, offset + total, count - total);
        // A zero return means end of stream. A partial read is returned as a short count rather
        // than thrown, and the caller decides whether that is a truncation.
        if (read <= 0) {
          // An end of stream counts as clean only before the first byte, and only when the caller
          // allows it.
          if (total == 0 && allowCleanEof) {
            return 0;
          }
          return total;
        }
        total += read;
      }
      return total;
    }
  }
}
namespace Brinoto.Contracts.Transport {
  /**
   * JSON serialization for contract payloads.
   *
   * Deserialization is strict: unknown fields are rejected, type names are
   * never honoured and nesting depth is bounded.
   */
  public static class IpcJson {
    private static readonly JsonSerializerSettings StrictSettings = CreateStrictSettings();
    private static readonly JsonSerializerSettings WriteSettings = CreateWriteSettings();

    private static JsonSerializerSettings CreateStrictSettings() {
      // Unknown fields throw, so TryDeserialize yields null. A field added on one side fails the
      // other side's decode until both are updated. Depth beyond MaximumJsonDepth and any text
      // after the first value also throw, and properties such as $type are not read as metadata.
      return new JsonSerializerSettings {
        TypeNameHandling = TypeNameHandling.None,
        MaxDepth = IpcLimits.MaximumJsonDepth,
        MissingMemberHandling = MissingMemberHandling.Error,
        MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
        DateParseHandling = DateParseHandling.DateTime,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        CheckAdditionalContent = true
      };
    }

    private static JsonSerializerSettings CreateWriteSettings() {
      return new JsonSerializerSettings {
        TypeNameHandling = TypeNameHandling.None,
        MaxDepth = IpcLimits.MaximumJsonDepth,
        NullValueHandling = NullValueHandling.Include,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        Formatting = Formatting.None
      };
    }

    /** Serializes a contract value for transmission. */
    public static String Serialize(Object value) {
      if (value == null) {
        throw new ArgumentNullException("value");
      }
      return JsonConvert.SerializeObject(value, WriteSettings);
    }

    /** Deserializes strictly; returns null for empty or invalid JSON. */
    public static T TryDeserialize<T>(String json) where T : class {
      // Null and empty input both give null, which InvokeFor passes on for a response without a
      // payload.
      if (String.IsNullOrEmpty(json)) {
        return null;
      }
      try {
        // Only JsonException becomes null; any other exception from the deserializer propagates.
        return JsonConvert.DeserializeObject<T>(json, StrictSettings);
      } catch (JsonException) {
        return null;
      }
    }
  }
}
namespace Brinoto.Contracts.Transport {
  /** Hard bounds for the IPC path. */
  public static class IpcLimits {
    public const Int32 FramePrefixBytes = 4;
    /// <summary>
    /// 4 * 1024 * 1024 is 4,194,304 body bytes. With the four-byte prefix, the largest frame on the
    /// wire is 4,194,308 bytes.
    /// </summary>
    public const Int32 MaximumFrameBytes = 4 * 1024 * 1024;
    public const Int32 MaximumMethodLength = 64;
    public const Int32 MaximumMessageIdLength = 64;
    public const Int32 MaximumTopicsPerRequest = 16;
    public const Int32 MaximumJsonDepth = 32;
    public const Int32 MaximumConcurrentConnections = 8;
    public const Int32 MaximumRequestsPerSecond = 50;
    public static readonly TimeSpan ExpensiveRequestInterval = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan FrameReadTimeout = TimeSpan.FromSeconds(30);
    public const Int32 MaximumQueuedEventsPerConnection = 256;
    /** Default wait for a response before a request is treated as lost. */
    public static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(30);
  }
}
namespace Brinoto.Contracts.Transport {
  /** Reported when bytes exist on the wire but do not form a valid contract. */
  [Serializable]
  public class IpcProtocolException : Exception {
    public IpcProtocolException() {
    }

    public IpcProtocolException(String message) : base(message) {
    }

    public IpcProtocolException(String message, Exception innerException)
        : base(message, innerException) {
    }

    protected IpcProtocolException(System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context)
        : base(info, context) {
    }
  }
}
namespace Brinoto.Contracts.Messages {
  /** A named statement with its arguments. */
  public sealed class Announcement {
    public Announcement() {
      // Because the setter is private, Json.NET fills this existing dictionary rather than
      // replacing it, so the ordinal comparer survives deserialization.
      this.Arguments = new Dictionary<String, String>(StringComparer.Ordinal);
    }

    public AnnouncementKind Kind { get; set; }

    public IDictionary<String, String> Arguments { get; private set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** A structured connection failure as carried on the wire. */
  public sealed class ConnectionFailure {
    public ConnectionFailure() {
      this.Context = new Dictionary<String, String>(StringComparer.Ordinal);
    }

    public Int32 Code { get; set; }

    public String CodeName { get; set; }

    public FailureCategory Category { get; set; }

    public Boolean Retryable { get; set; }

    /** Whether recovery requires an explicit user action rather than waiting. */
    public Boolean UserActionRequired { get; set; }

    /** The lifecycle state in which the failure occurred. */
    public ConnectionState Stage { get; set; }

    public IDictionary<String, String> Context { get; private set; }

    public Int32 Problem { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** The diagnostic connection details text, returned on demand. */
  public sealed class ConnectionDetailsResponse {
    public String Text { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** Requests one of the manual connection tests. */
  public sealed class ConnectionTestRequest {
    public Int32 Target { get; set; }

    public String CustomUrl { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** The outcome of one manual connection test. */
  public sealed class ConnectionTestResponse {
    public Boolean Succeeded { get; set; }

    public Double? Milliseconds { get; set; }

    /** HTTP status; null when the test did not reach HTTP. */
    public Int32? StatusCode { get; set; }

    public String FailureCodeName { get; set; }

    /** The timeout that was applied. */
    public Double TimeoutSeconds { get; set; }

    public String ExitAddress { get; set; }

    public String ExitCountry { get; set; }

    public String TargetHost { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** The reconnect supervisor's current state. */
  public sealed class ReconnectReport {
    public Boolean Active { get; set; }

    public Int32 Attempt { get; set; }

    public Int32 Limit { get; set; }

    public Double SecondsUntilNextAttempt { get; set; }

    public Boolean Exhausted { get; set; }

    public Boolean WaitingForNetwork { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** The full connection report. */
  public sealed class ConnectionStatusReport {
    public ConnectionStatusReport() {
      this.Announcements = new List<Announcement>();
      this.Degradations = new List<DegradationCode>();
      this.UnmetConditions = new List<String>();
    }

    public ConnectionState State { get; set; }

    /** The state's name, for display; clients branch on State. */
    public String StateName { get; set; }

    public String AttemptId { get; set; }

    public String ProfileId { get; set; }

    public Nullable<DateTime> ConnectedSinceUtc { get; set; }

    public SubsystemReport Engine { get; set; }

    public SubsystemReport LocalProxy { get; set; }

    public SubsystemReport Tunnel { get; set; }

    public SubsystemReport Routes { get; set; }

    public SubsystemReport Dns { get; set; }

    public SubsystemReport Verification { get; set; }

    public Int32 Ipv6Outcome { get; set; }

    public Boolean TrafficVerified { get; set; }

    public IList<DegradationCode> Degradations { get; private set; }

    public IList<String> UnmetConditions { get; private set; }

    public IList<Announcement> Announcements { get; private set; }

    public ConnectionFailure LastFailure { get; set; }

    public ReconnectReport Reconnect { get; set; }

    public Nullable<Int64> BytesSent { get; set; }

    public Nullable<Int64> BytesReceived { get; set; }

    public Nullable<Double> LatencyMilliseconds { get; set; }

    public Nullable<Double> LastAttemptMilliseconds { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** One lifecycle transition, tied to the attempt it belongs to. */
  public sealed class ConnectionProgressEvent {
    public String AttemptId { get; set; }

    public ConnectionState Stage { get; set; }

    public String StageName { get; set; }

    public Double Progress { get; set; }

    public DateTime AtUtc { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** A named resolver entry offered by the DNS preference. */
  public sealed class DnsPresetInfo {
    public DnsPreferenceMode Mode { get; set; }

    public String Name { get; set; }

    public String Primary { get; set; }

    public String Secondary { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** The host resolver preference. */
  public sealed class DnsPreferenceReport {
    public DnsPreferenceReport() {
      this.Presets = new List<DnsPresetInfo>();
    }

    public Boolean ManualEnabled { get; set; }

    public DnsPreferenceMode Mode { get; set; }

    public String ModeName { get; set; }

    public DnsPreferenceMode EffectiveMode { get; set; }

    public Boolean PermitsNetworkDns { get; set; }

    public DnsTransportPreference Transport { get; set; }

    public DnsTransportPreference EffectiveTransport { get; set; }

    public Boolean ChoosesTransport { get; set; }

    public String CustomPrimary { get; set; }

    public String CustomSecondary { get; set; }

    public IList<DnsPresetInfo> Presets { get; private set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** Selects the host resolver preference. */
  public sealed class DnsPreferenceRequest {
    public Boolean ManualEnabled { get; set; }

    public DnsPreferenceMode Mode { get; set; }

    public String CustomPrimary { get; set; }

    public String CustomSecondary { get; set; }

    public DnsTransportPreference Transport { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** One request, response, or event in the IPC protocol. */
  public sealed class IpcEnvelope {
    /** The sender's contract MAJOR version; mismatches are rejected. */
    public Int32 ContractMajor { get; set; }

    /** The sender's contract MINOR version, informational only. */
    public Int32 ContractMinor { get; set; }

    public IpcMessageKind Kind { get; set; }

    public String MessageId { get; set; }

    /** Set on a Response to the identifier of the request it answers. */
    public String CorrelationId { get; set; }

    /** A known method for requests and responses; a topic for events. */
    public String Method { get; set; }

    /** JSON text for this method, or null when the method carries no payload. */
    public String Payload { get; set; }

    /** Creates a request carrying this contract's version. */
    public static IpcEnvelope CreateRequest(String method, String payload) {
      return new IpcEnvelope {
        ContractMajor = ContractVersion.Major,
        ContractMinor = ContractVersion.Minor,
        Kind = IpcMessageKind.Request,
        MessageId = Guid.NewGuid().ToString("N"),
        Method = method,
        Payload = payload
      };
    }

    public static IpcEnvelope CreateResponse(String correlationId, String method, String payload) {
      return new IpcEnvelope {
        ContractMajor = ContractVersion.Major,
        ContractMinor = ContractVersion.Minor,
        Kind = IpcMessageKind.Response,
        MessageId = Guid.NewGuid().ToString("N"),
        CorrelationId = correlationId,
        Method = method,
        Payload = payload
      };
    }

    public static IpcEnvelope CreateEvent(String topic, String payload) {
      return new IpcEnvelope {
        ContractMajor = ContractVersion.Major,
        ContractMinor = ContractVersion.Minor,
        Kind = IpcMessageKind.Event,
        MessageId = Guid.NewGuid().ToString("N"),
        Method = topic,
        Payload = payload
      };
    }
  }
}
namespace Brinoto.Contracts.Messages {
  /** The closed set of IPC methods and event topics. */
  public static class IpcMethods {
    public const String Ping = "ping";
    public const String ServiceInfo = "service.info";
    public const String StatusGet = "status.get";
    public const String EventsSubscribe = "events.subscribe";
    public const String EventsUnsubscribe = "events.unsubscribe";
    public const String DiagnosticsSnapshot = "diagnostics.snapshot";
    public const String EngineStart = "engine.start";
    public const String EngineStop = "engine.stop";
    public const String EngineStatus = "engine.status";
    public const String NetworkStateStatus = "netstate.status";
    public const String NetworkStateRepair = "netstate.repair";
    public const String ConnectionConnect = "connection.connect";
    public const String ConnectionDisconnect = "connection.disconnect";
    public const String ConnectionStatus = "connection.status";
    public const String ConnectionDetails = "connection.details";
    public const String ConnectionTest = "connection.test";
    public const String ProfilesList = "profiles.list";
    public const String ProfilesPreview = "profiles.preview";
    public const String ProfilesAdd = "profiles.add";
    public const String ProfilesRemove = "profiles.remove";
    public const String ProfilesRename = "profiles.rename";
    public const String ProfilesProbe = "profiles.probe";
    public const String ProfilesMeasure = "profiles.measure";
    public const String ProfilesDescribe = "profiles.describe";
    public const String ProfilesScan = "profiles.scan";
    public const String ProfilesUpdate = "profiles.update";
    public const String ProfilesDuplicate = "profiles.duplicate";
    public const String SubscriptionsList = "subscriptions.list";
    public const String SubscriptionsAdd = "subscriptions.add";
    public const String SubscriptionsRemove = "subscriptions.remove";
    public const String SubscriptionsRefresh = "subscriptions.refresh";
    public const String DnsGet = "dns.get";
    public const String DnsSet = "dns.set";
    public const String UpdateStatus = "update.status";
    public const String UpdateCheck = "update.check";
    public const String UpdateDownload = "update.download";
    public const String UpdateCancel = "update.cancel";
    public const String UpdateInstall = "update.install";

    public const String Error = "error";

    public const String TopicUpdate = "update";

    public const String TopicStatus = "status";
    public const String TopicLog = "log";
    public const String TopicEngine = "engine";
    public const String TopicConnection = "connection";
    public const String TopicProfiles = "profiles";

    private static readonly HashSet<String> KnownMethods = new HashSet<String>(StringComparer.Ordinal) {
      Ping,
      ServiceInfo,
      StatusGet,
      EventsSubscribe,
      EventsUnsubscribe,
      DiagnosticsSnapshot,
      EngineStart,
      EngineStop,
      EngineStatus,
      NetworkStateStatus,
      NetworkStateRepair,
      ConnectionConnect,
      ConnectionDisconnect,
      ConnectionStatus,
      ConnectionDetails,
      ConnectionTest,
      ProfilesList,
      ProfilesPreview,
      ProfilesAdd,
      ProfilesRemove,
      ProfilesRename,
      ProfilesProbe,
      ProfilesMeasure,
      ProfilesScan,
      ProfilesDescribe,
      ProfilesUpdate,
      ProfilesDuplicate,
      SubscriptionsList,
      SubscriptionsAdd,
      SubscriptionsRemove,
      SubscriptionsRefresh,
      DnsGet,
      DnsSet,
      UpdateStatus,
      UpdateCheck,
      UpdateDownload,
      UpdateCancel,
      UpdateInstall
    };

    private static readonly HashSet<String> KnownTopics = new HashSet<String>(StringComparer.Ordinal) {
      TopicStatus,
      TopicLog,
      TopicEngine,
      TopicConnection,
      TopicProfiles,
      TopicUpdate
    };

    /** True when the method is one of the closed set defined by this contract. */
    public static Boolean IsKnownMethod(String method) {
      return !String.IsNullOrEmpty(method) && KnownMethods.Contains(method);
    }

    public static Boolean IsKnownTopic(String topic) {
      return !String.IsNullOrEmpty(topic) && KnownTopics.Contains(topic);
    }

    /** Topics this contract defines, for a subscriber that wants every one. */
    public static ICollection<String> AllTopics {
      // A new list is returned on each call, so callers cannot change the contract's set.
      get { return new List<String>(KnownTopics); }
    }

    public static ICollection<String> AllMethods {
      get { return new List<String>(KnownMethods); }
    }
  }
}
namespace Brinoto.Contracts.Messages {
  /** The detail of an error response. */
  public sealed class ErrorPayload {
    public ErrorPayload() {
      this.Arguments = new Dictionary<String, String>();
    }

    public Int32 Code { get; set; }

    public String UserMessageKey { get; set; }

    public String RemedyKey { get; set; }

    public String TechnicalDetail { get; set; }

    public IDictionary<String, String> Arguments { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** The response to a ping. */
  public sealed class PingResponse {
    /** Echoes the request nonce so the client can match it. */
    public String Nonce { get; set; }

    public DateTime ServerUtc { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  public sealed class PingRequest {
    /** Echoed back; clients use it to match a response to an earlier request. */
    public String Nonce { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** The response to service.info. */
  public sealed class ServiceInfoResponse {
    public String ServiceVersion { get; set; }

    /** The contract the service advertises, as display text. */
    public String ContractVersion { get; set; }

    public Int64 UptimeSeconds { get; set; }

    public String RunningAs { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** The response to status.get. */
  public sealed class StatusResponse {
    public ConnectionState State { get; set; }

    public String ActiveProfileId { get; set; }

    public Int32 LastErrorCode { get; set; }

    public DateTime ChangedAtUtc { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** Names the topics to subscribe to or unsubscribe from. */
  public sealed class SubscriptionRequest {
    public SubscriptionRequest() {
      this.Topics = new List<String>();
    }

    public IList<String> Topics { get; set; }
  }

  /** The topics a connection is subscribed to after the request was applied. */
  public sealed class SubscriptionResponse {
    public SubscriptionResponse() {
      this.Topics = new List<String>();
    }

    public IList<String> Topics { get; set; }
  }

  /** An application log entry. */
  public sealed class LogEventPayload {
    public DateTime TimestampUtc { get; set; }

    public String Level { get; set; }

    public String Category { get; set; }

    public String Line { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** A diagnostic snapshot rendered as JSON. */
  public sealed class SnapshotResponse {
    public String SnapshotJson { get; set; }

    /** Whether the snapshot is redacted. */
    public Boolean Redacted { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** Selects redacted or unredacted output. */
  public sealed class SnapshotRequest {
    public Boolean Redact { get; set; }
  }
}
namespace Brinoto.Contracts.Messages {
  /** Starts the proxy engine. */
  public sealed class EngineStartRequest {
    public String ProfileId { get; set; }

    public Boolean AllowWeakCiphers { get; set; }
  }
}
namespace Brinoto.Contracts {
  /** The contract's major and minor versions, as carried in every IPC envelope. */
  public static class ContractVersion {
    public const Int32 Major = 2;
    public const Int32 Minor = 9;

    public static String Display {
      get {
        // Gives "2.9" for the values above.
        return Major.ToString() + "." + Minor.ToString();
      }
    }
  }
}
