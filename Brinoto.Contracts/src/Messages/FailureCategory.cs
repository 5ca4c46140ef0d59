namespace Brinoto.Contracts.Messages;

/// <summary>
/// The class of failure, which decides how it is presented and whether it can be retried.
/// </summary>
public enum FailureCategory
{
    /// <summary>A defect that cannot be recovered from without a change.</summary>
    Fatal = 0,

    /// <summary>A failure that may succeed if the attempt is repeated.</summary>
    Retryable = 1,

    /// <summary>A failure that required cleanup and can be rerun after recovery.</summary>
    Recoverable = 2,

    /// <summary>A failure that left the connection usable but reduced.</summary>
    Degraded = 3,

    /// <summary>A condition that only the person can resolve, such as an administrative permission.</summary>
    UserActionRequired = 4,

    /// <summary>A requested capability that this version does not support.</summary>
    Unsupported = 5,
}
