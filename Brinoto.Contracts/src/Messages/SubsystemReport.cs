namespace Brinoto.Contracts.Messages;

/// <summary>
/// Health as stated by a subsystem itself, in wire form.
/// </summary>
public enum SubsystemReport
{
    /// <summary>
    /// These members have no explicit numbers, so each value follows from its position; reordering
    /// them changes the value on the wire.
    /// </summary>
    Absent,
    Starting,
    Healthy,
    /// <summary>Working with a caveat only the subsystem itself can state.</summary>
    Impaired,
    Failed,
    Unknown,
}
