namespace Brinoto.Contracts.Messages;

/// <summary>
/// The result of a request to restore network settings changed by the client.
/// </summary>
public enum NetworkRepairOutcome
{
    /// <summary>
    /// None, the zero value, means no repair outcome has been set.
    /// </summary>
    None = 0,
    AlreadyClean = 1,
    Restored = 2,
    SkippedOwnershipChanged = 3,
    Conflict = 4,
    Failed = 5,
}
