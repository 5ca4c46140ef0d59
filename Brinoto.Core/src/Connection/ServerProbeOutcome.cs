namespace Brinoto.Core.Connection
{
    /// <summary>What a direct probe of the server's address and port found.</summary>
    public enum ServerProbeOutcome
    {
        /// <summary>No probe was made, or its result is not known.</summary>
        Unknown,

        /// <summary>The server accepted a connection.</summary>
        Reachable,

        /// <summary>The server's host answered, but refused the port.</summary>
        FailedConnectionRefused,

        /// <summary>The server could not be reached at all.</summary>
        FailedUnreachable,

        /// <summary>The probe ran out of time without an answer either way.</summary>
        InconclusiveTimedOut
    }
}
