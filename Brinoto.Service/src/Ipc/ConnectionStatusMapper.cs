using System;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Service.Connection;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Projects the connection manager's view. The contract record defines its own report shape so the GUI needs no server assembly;
    /// this is the only place the two are joined.
    /// </summary>
    internal static class ConnectionStatusMapper
    {
        internal static ConnectionStatusReport ToContract(ConnectionSnapshot snapshot, ReconnectCoordinator reconnect, string detail = null)
        {
            // A null snapshot is reported as disconnected rather than refused, so every caller
            // gets a complete report.
            if (snapshot == null) snapshot = ConnectionSnapshot.Disconnected();

            ConnectionStatusReport report = new ConnectionStatusReport
            {
                State = ToState(snapshot.Phase),
                StateName = snapshot.Phase.ToString(),
                AttemptId = snapshot.AttemptId,
                ProfileId = snapshot.ProfileId,
                ConnectedSinceUtc = snapshot.ConnectedSinceUtc,

                Engine = Map(snapshot.Facts.Engine),
                LocalProxy = Map(snapshot.Facts.LocalProxy),
                Tunnel = Map(snapshot.Facts.Tunnel),
                Routes = Map(snapshot.Facts.Routes),
                Dns = Map(snapshot.Facts.Dns),
                Verification = Map(snapshot.Facts.Verification),
                Ipv6Outcome = (int)snapshot.Facts.Ipv6,
                // TrafficVerified is kept for a reader that predates the named record, and agrees with it.
                TrafficVerified = snapshot.Facts.Verification == SubsystemState.Healthy,
            };

            // The lists are copied item by item into the report's own collections, so the report
            // shares no list with the snapshot.
            foreach (DegradationReason reason in snapshot.Degradations) report.Degradations.Add((DegradationCode)reason);
            foreach (string condition in snapshot.UnmetConditions) report.UnmetConditions.Add(condition);
            foreach (AnnouncementKind kind in snapshot.Announcements) report.Announcements.Add(new Announcement { Kind = kind });

            if (snapshot.Failure != ErrorCode.None)
                report.LastFailure = ToFailure(snapshot.Failure, snapshot.FailureStage ?? snapshot.Phase, snapshot.Problem);

            // Reconnect is left unset when there is no coordinator, as in the status reply before
            // a manager exists.
            if (reconnect != null)
                report.Reconnect = new ReconnectReport
                {
                    Active = reconnect.Active,
                    Attempt = reconnect.Attempt,
                    Limit = reconnect.Limit,
                    SecondsUntilNextAttempt = Math.Round(reconnect.TimeUntilNextAttempt.TotalSeconds, 1),
                    Exhausted = reconnect.Exhausted,
                    WaitingForNetwork = reconnect.WaitingForNetwork,
                };

            if (snapshot.LastAttemptDuration.HasValue)
                report.LastAttemptMilliseconds = Math.Round(snapshot.LastAttemptDuration.Value.TotalMilliseconds, 0);
            report.BytesSent = snapshot.BytesSent;
            report.BytesReceived = snapshot.BytesReceived;
            if (snapshot.Latency.HasValue)
                report.LatencyMilliseconds = Math.Round(snapshot.Latency.Value.TotalMilliseconds, 1);

            // The detail is accepted but never written into the report.
            GC.KeepAlive(detail);
            return report;
        }

        /// <summary>
        /// The contract numbers Failed and RecoveryRequired the other way round from the core, so
        /// each phase is mapped by name rather than cast.
        /// </summary>
        internal static ConnectionState ToState(ConnectionPhase phase)
        {
            return (ConnectionState)Enum.Parse(typeof(ConnectionState), phase.ToString());
        }

        /// <summary>A facts value and a contract value are the same lifecycle state; only the namespace differs.</summary>
        private static SubsystemReport Map(SubsystemState state)
        {
            // A direct cast: both enums must keep the same numbering, or states are renamed
            // silently.
            return (SubsystemReport)state;
        }

        /// <summary>
        /// Retryable and UserActionRequired both come from the classifier's verdict, so the two
        /// cannot disagree with Category.
        /// </summary>
        internal static ConnectionFailure ToFailure(ErrorCode code, ConnectionPhase phase, ProblemKind problem = ProblemKind.None)
        {
            FailureVerdict verdict = FailureClassifier.Classify(code);
            return new ConnectionFailure
            {
                Code = (int)code,
                CodeName = code.ToString(),
                Category = verdict.Kind,
                Retryable = verdict.MayReconnect,
                UserActionRequired = verdict.Kind == FailureCategory.UserActionRequired,
                Stage = ToState(phase),
                Problem = (int)problem,
            };
        }
    }
}
