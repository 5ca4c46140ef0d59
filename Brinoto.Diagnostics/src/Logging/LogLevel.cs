namespace Brinoto.Diagnostics.Logging;

/// <summary>
/// How much a log event matters, in ascending order, so a sink can drop everything below a
/// minimum with a plain comparison.
/// </summary>
public enum LogLevel
{
    Debug = 0,
    Information = 1,
    Warning = 2,
    Error = 3,
    Critical = 4,
}
