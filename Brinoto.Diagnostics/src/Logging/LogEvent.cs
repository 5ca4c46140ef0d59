namespace Brinoto.Diagnostics.Logging;

/// <summary>
/// One log entry as handed to every sink: when, how serious, from which category, the message
/// and its fields, and the exception it reports, if any.
/// </summary>
public sealed class LogEvent
{
    private static readonly LogField[] NoFields = new LogField[0];

    public LogEvent(System.DateTime timestampUtc, LogLevel level, string category, string message,
        System.Collections.Generic.IList<LogField>? fields, System.Exception? exception)
    {
        TimestampUtc = timestampUtc;
        Level = level;
        Category = category ?? string.Empty;
        Message = message ?? string.Empty;
        Fields = fields ?? NoFields;
        Exception = exception;
    }

    public System.DateTime TimestampUtc { get; }

    public LogLevel Level { get; }

    public string Category { get; }

    public string Message { get; }

    public System.Collections.Generic.IList<LogField> Fields { get; }

    public System.Exception? Exception { get; }
}
