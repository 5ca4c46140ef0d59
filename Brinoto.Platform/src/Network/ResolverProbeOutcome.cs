namespace Brinoto.Platform.Network
{
    /// <summary>
    /// How one exchange with a resolver nominee ended.
    /// </summary>
    public enum ResolverProbeOutcome
    {
        /// <summary>
        /// Nothing was concluded: no exchange was made, or a datagram that arrived was not this
        /// exchange's reply.
        /// </summary>
        NotAttempted = 0,

        /// <summary>The nominee answered the question.</summary>
        Answered,

        /// <summary>The nominee answered, but the answer did not fit and was truncated.</summary>
        AnsweredTruncated,

        /// <summary>The nominee answered that the name does not exist or has no such record.</summary>
        NegativeAnswer,

        /// <summary>No reply came before the deadline.</summary>
        NoAnswer,

        /// <summary>A reply came that is not a usable DNS answer.</summary>
        Malformed,

        /// <summary>The relay could not reach the nominee.</summary>
        Unreachable,

        /// <summary>The relay does not carry this DNS transport.</summary>
        TransportUnsupported,
    }
}
