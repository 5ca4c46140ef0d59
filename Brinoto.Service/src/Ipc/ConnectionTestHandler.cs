using System;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Diagnostics.Logging;
using Brinoto.Platform.Network;
using Brinoto.Service.Connection;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Proves internet access now THROUGH the connection already made — never by reconnecting one, never over a route
    /// of its own. A test when there is no usable connection is refused, because there is nothing honest for it to say.
    /// </summary>
    public sealed class ConnectionTestHandler : IRequestHandler
    {
        private readonly Func<ConnectionManager> _connections;
        private readonly IConnectionTester _tester;
        private readonly Logger _log;

        public ConnectionTestHandler(Func<ConnectionManager> connections, IConnectionTester tester, Logger log)
        {
            if (connections == null) throw new ArgumentNullException("connections");
            if (tester == null) throw new ArgumentNullException("tester");
            if (log == null) throw new ArgumentNullException("log");
            _connections = connections;
            _tester = tester;
            _log = log.ForCategory("connection");
        }

        public string Method { get { return "connection.test"; } }

        public bool IsExpensive { get { return true; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            ConnectionManager manager = _connections.Invoke();
            // Refused before the payload is read, so a test with no usable connection costs
            // nothing.
            if (manager == null || !ConnectionPhases.IsUsable(manager.Phase))
                return RequestResult.Failure(ErrorCode.ConnectionTestUnavailable, "A connection test needs a connection to test.");

            // A payload that fails to decode falls back to a default request rather than a
            // refusal.
            ConnectionTestRequest request = IpcJson.TryDeserialize<ConnectionTestRequest>(payloadJson) ?? new ConnectionTestRequest();

            // The choice is interpreted here, not on the wire: an arbitrary URL given over the command pipe would let
            // the caller have the service fetch any web server it names.
            Uri target;
            if (ConnectionTestTargets.Resolve(request.Target, request.CustomUrl, out target) != ErrorCode.None || target == null)
                return RequestResult.Failure(ErrorCode.ConnectionTestRefused, "The address chosen for the connection test may not be fetched.");

            ConnectionTestOutcome outcome = _tester.Test(target, ConnectionTestTargets.Timeout);
            // Resolve passing is not enough; the tester can still refuse after the name resolves,
            // and that refusal is returned as a failure, not as a failed test.
            if (outcome.Failure == ErrorCode.ConnectionTestRefused)
                return RequestResult.Failure(ErrorCode.ConnectionTestRefused, "The connection test address resolves to a private or local destination.");

            ConnectionTestResponse result = new ConnectionTestResponse
            {
                Succeeded = outcome.Succeeded,
                StatusCode = outcome.StatusCode,
                TimeoutSeconds = ConnectionTestTargets.Timeout.TotalSeconds,
                TargetHost = target.Host,
                FailureCodeName = outcome.Succeeded ? null : outcome.Failure.ToString(),
            };
            if (outcome.Elapsed.HasValue) result.Milliseconds = Math.Round(outcome.Elapsed.Value.TotalMilliseconds, 0);

            if (outcome.Succeeded)
            {
                // The trace is fetched on success only — a failed test must not fetch the exit country too.
                string address, country;
                ConnectionTestTargets.ParseTrace(_tester.ReadSmallText(ConnectionTestTargets.ExitTrace, ConnectionTestTargets.Timeout), out address, out country);
                result.ExitAddress = address;
                result.ExitCountry = country;
            }

            // Logs the requested target kind, not the URL, so a custom address never appears in
            // the log.
            _log.Information(
                "A connection test finished",
                new LogField("target", (TestTarget)request.Target),
                new LogField("succeeded", outcome.Succeeded),
                new LogField("milliseconds", result.Milliseconds),
                new LogField("status", outcome.StatusCode),
                new LogField("code", outcome.Failure));

            return RequestResult.Success(result);
        }
    }
}
