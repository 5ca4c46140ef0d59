namespace Brinoto.Contracts.Messages;

/// <summary>
/// Whether a profile can be used by this client.
/// </summary>
public enum ProfileCompatibility
{
    /// <summary>
    /// Unknown is the zero value and is what an unset field holds.
    /// </summary>
    Unknown = 0,
    Supported = 1,
    SupportedWithWarning = 2,
    Unsupported = 3,
}
