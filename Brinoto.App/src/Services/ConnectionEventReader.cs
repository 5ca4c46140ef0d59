using System;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brinoto.App.Services
{
    /// <summary>
    /// Tells the two connection events apart and reads each into its typed form.
    /// A payload that carries the marker property is a status report; one without it is progress.
    /// </summary>
    public static class ConnectionEventReader
    {
        private const string ReportMarker = "Engine";

        public static ConnectionStatusReport ReadStatus(string payload)
        {
            if (string.IsNullOrEmpty(payload)) { return null; }

            JObject shape;
            // Malformed JSON yields null instead of throwing, for both kinds.
            try { shape = JObject.Parse(payload); } catch (JsonException) { return null; }
            // Only the exact-case marker counts, and a status is recognised only when it is
            // present.
            if (shape.Property(ReportMarker, StringComparison.Ordinal) == null) { return null; }
            return IpcJson.TryDeserialize<ConnectionStatusReport>(payload);
        }

        public static ConnectionProgressEvent ReadProgress(string payload)
        {
            if (string.IsNullOrEmpty(payload)) { return null; }

            JObject shape;
            try { shape = JObject.Parse(payload); } catch (JsonException) { return null; }
            // The reverse test: a payload is progress only when the marker is absent, so one
            // payload never reads as both kinds.
            if (shape.Property(ReportMarker, StringComparison.Ordinal) != null) { return null; }
            return IpcJson.TryDeserialize<ConnectionProgressEvent>(payload);
        }
    }

    /// <summary>
    /// A message the service pushed that the app did not ask for.
    /// </summary>
    public sealed class ServiceEventArgs : System.EventArgs
    {
        public ServiceEventArgs(string topic, string payload)
        {
            Topic = topic;
            Payload = payload;
        }

        public string Topic { get; private set; }

        public string Payload { get; private set; }
    }
}
