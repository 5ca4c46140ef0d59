using System;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Diagnostics.Logging;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Forwards log lines at or above a minimum level to event subscribers. A failure to publish never reaches the caller.
    /// </summary>
    public sealed class EventPublishingLogSink : ILogSink, IDisposable
    {
        private readonly EventHub _hub;
        private readonly LogLevel _minimumLevel;

        public EventPublishingLogSink(EventHub hub, LogLevel minimumLevel = LogLevel.Information)
        {
            if (hub == null) throw new ArgumentNullException("hub");
            _hub = hub;
            _minimumLevel = minimumLevel;
        }

        public void Write(LogEvent logEvent)
        {
            // Events below the minimum level, Information by default, are dropped before any work.
            if (logEvent == null || logEvent.Level < _minimumLevel) return;
            try
            {
                LogEventPayload payload = new LogEventPayload();
                payload.TimestampUtc = logEvent.TimestampUtc;
                payload.Level = logEvent.Level.ToString();
                payload.Category = logEvent.Category;
                payload.Line = LogEventFormatter.Format(logEvent);
                // Publish runs on the thread that logged, so the hub's lock is held only for the
                // copy.
                _hub.Publish("log", IpcJson.Serialize(payload));
            }
            catch (Exception)
            {
                // Publishing must never break the logging of a running service.
            }
        }

        /// <summary>
        /// Nothing is buffered, so there is nothing to flush or release.
        /// </summary>
        public void Flush()
        {
        }

        public void Dispose()
        {
        }
    }
}
