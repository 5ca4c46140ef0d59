using System;
using System.Globalization;
using Brinoto.Core.Errors;

namespace Brinoto.Service.Engines
{
    /// <summary>
    /// A point-in-time description of one engine.
    ///
    /// <para>Immutable, so a reader can never observe a half-updated state.</para>
    /// </summary>
    public sealed class EngineStatus
    {
        /// <summary>
        /// Creates a status snapshot.
        /// </summary>
        public EngineStatus(
            EngineRunState state,
            string engineName,
            string engineVersion,
            int? processId,
            int? socksPort,
            string profileId,
            ErrorCode lastError,
            string lastErrorDetail,
            int restartCount,
            DateTime changedAtUtc)
        {
            State = state;
            EngineName = engineName;
            EngineVersion = engineVersion;
            ProcessId = processId;
            SocksPort = socksPort;
            ProfileId = profileId;
            LastError = lastError;
            LastErrorDetail = lastErrorDetail;
            RestartCount = restartCount;
            ChangedAtUtc = changedAtUtc;
        }

        /// <summary>
        /// The engine's current state.
        /// </summary>
        public EngineRunState State { get; private set; }

        /// <summary>
        /// Engine name, or null when no engine has been resolved.
        /// </summary>
        public string EngineName { get; private set; }

        /// <summary>
        /// Engine version, or null when no engine has been resolved.
        /// </summary>
        public string EngineVersion { get; private set; }

        /// <summary>
        /// The engine process id, if any.
        /// </summary>
        public int? ProcessId { get; private set; }

        /// <summary>
        /// The SOCKS listener port, if known.
        /// </summary>
        public int? SocksPort { get; private set; }

        /// <summary>
        /// The profile identifier, or null when no profile has been applied.
        /// </summary>
        public string ProfileId { get; private set; }

        /// <summary>
        /// The most recent failure.
        /// </summary>
        public ErrorCode LastError { get; private set; }

        /// <summary>
        /// Technical detail for the most recent failure, or null.
        /// </summary>
        public string LastErrorDetail { get; private set; }

        /// <summary>
        /// How many times this engine has been restarted.
        /// </summary>
        public int RestartCount { get; private set; }

        /// <summary>
        /// When this snapshot was produced.
        /// </summary>
        public DateTime ChangedAtUtc { get; private set; }

        /// <summary>
        /// A one-line summary suitable for logging.
        /// </summary>
        public override string ToString()
        {
            // Invariant culture keeps the numbers free of locale-specific grouping, so log lines
            // parse the same on any machine.
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0} engine={1} pid={2} port={3} restarts={4}",
                State,
                EngineName ?? "none",
                ProcessId.HasValue ? ProcessId.Value.ToString(CultureInfo.InvariantCulture) : "-",
                SocksPort.HasValue ? SocksPort.Value.ToString(CultureInfo.InvariantCulture) : "-",
                RestartCount);
        }
    }
}
