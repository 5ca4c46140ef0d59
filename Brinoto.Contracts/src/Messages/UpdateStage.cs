namespace Brinoto.Contracts.Messages;

/// <summary>
/// The stage of the self-update lifecycle.
///
/// <para>
/// The numeric values are a wire contract: they are serialised as JSON integers.
/// </para>
/// </summary>
public enum UpdateStage
{
    /// <summary>No update activity in progress.</summary>
    Idle = 0,

    /// <summary>
    /// These numbers are sent as JSON integers; new stages go after Failed.
    /// </summary>
    Checking = 1,
    UpToDate = 2,
    UpdateAvailable = 3,
    Downloading = 4,
    Verifying = 5,
    ReadyToInstall = 6,
    Installing = 7,
    Restarting = 8,

    /// <summary>An update could not be completed.</summary>
    Failed = 9,
}
