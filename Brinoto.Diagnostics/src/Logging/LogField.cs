namespace Brinoto.Diagnostics.Logging;

/// <summary>
/// One named value attached to a log event, rendered as name=value on the event's line.
/// </summary>
public sealed class LogField
{
    public LogField(string name, object? value)
    {
        Name = name ?? string.Empty;
        Value = value;
    }

    public string Name { get; }

    public object? Value { get; }
}
