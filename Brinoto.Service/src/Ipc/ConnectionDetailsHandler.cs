using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;
using Brinoto.Diagnostics.Logging;
using Brinoto.Diagnostics.Redaction;
using Brinoto.Service.Connection;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Returns the current failure and the recent log around it as PLAIN TEXT, masked by the support text redactor, so it
    /// can be read in a window and copied onto a ticket. The log it returns is bounded to the most recent lines of the
    /// categories that explain a connection.
    /// </summary>
    public sealed class ConnectionDetailsHandler : IRequestHandler
    {
        /// <summary>A bounded paste: enough to hold a failure and the attempts around it, never the whole file.</summary>
        public const int MaximumLines = 300;

        /// <summary>The categories that explain a connection rather than the whole service.</summary>
        public static readonly ICollection<string> Categories =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "connection", "preflight", "recovery", "netstate", "tunnel", "engine", "reconnect", "repair", "service",
            };

        private readonly Func<ConnectionManager> _connections;
        private readonly RecentLogSink _recent;

        public ConnectionDetailsHandler(Func<ConnectionManager> connections, RecentLogSink recent)
        {
            if (connections == null) throw new ArgumentNullException("connections");
            if (recent == null) throw new ArgumentNullException("recent");
            _connections = connections;
            _recent = recent;
        }

        public string Method { get { return "connection.details"; } }

        public bool IsExpensive { get { return false; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            return RequestResult.Success(new ConnectionDetailsResponse
            {
                Text = Compose(_connections.Invoke(), _recent, DateTime.UtcNow),
            });
        }

        /// <summary>The bounded and redacted text. A seam so a test can assert the shape and the masking with no service.</summary>
        internal static string Compose(ConnectionManager manager, RecentLogSink recent, DateTime nowUtc)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("Brinoto connection details");
            text.AppendLine("Created: " + nowUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC");
            text.AppendLine("Service: " + ServiceVersion() + "  contract " + ContractVersion.Display);
            text.AppendLine("Windows: " + Environment.OSVersion.Version);

            // The window starts ten minutes back; a request that started inside that window pulls
            // the start to two seconds before it, so the attempt's first lines are kept. Example:
            // now 12:00:00, started 11:55:00, so the window starts at 11:54:58.
            DateTime since = nowUtc.AddMinutes(-10);
            // A null manager still yields the header and the log, so details can be copied before
            // the connection manager exists.
            if (manager != null)
            {
                ConnectionSnapshot snapshot = manager.Snapshot;
                text.AppendLine("State: " + snapshot.Phase);
                if (snapshot.AttemptId != null) text.AppendLine("Attempt: " + snapshot.AttemptId);
                if (snapshot.Failure != ErrorCode.None)
                {
                    text.AppendLine(string.Format(
                        CultureInfo.InvariantCulture, "Failure: HS-E{0} {1}, in {2}",
                        (int)snapshot.Failure, snapshot.Failure, snapshot.FailureStage ?? snapshot.Phase));
                    text.AppendLine("Meaning: " + snapshot.Problem);
                }

                DateTime? started = manager.RequestStartedUtc;
                if (started.HasValue && started.Value > since) since = started.Value.AddSeconds(-2);
            }

            IList<string> lines = recent.Since(since, Categories);
            // Keeps the newest lines only. Example: 450 lines gives first = 150, so lines 150..449
            // are written and the header says "oldest omitted". Fewer than 300 lines gives first =
            // 0.
            int first = Math.Max(0, lines.Count - MaximumLines);
            text.AppendLine();
            text.AppendLine(string.Format(
                CultureInfo.InvariantCulture, "Log ({0} line(s){1}; addresses and host names masked):",
                lines.Count - first, first > 0 ? ", oldest omitted" : string.Empty));
            // Each line is redacted as it is appended; the header, state and failure lines above
            // are not passed through the redactor.
            for (int index = first; index < lines.Count; index++)
                text.AppendLine(SupportTextRedactor.Redact(lines[index]));
            return text.ToString();
        }

        private static string ServiceVersion()
        {
            Version version = typeof(ConnectionDetailsHandler).Assembly.GetName().Version;
            return version != null ? version.ToString() : "unknown";
        }
    }
}
