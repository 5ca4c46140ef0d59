namespace Brinoto.Diagnostics.Logging;

/// <summary>
/// Writes events of one category to a fixed set of sinks. A logger holds no state that changes
/// after construction, so one instance can be used from any number of threads; each sink guards
/// its own state.
/// </summary>
public sealed class Logger
{
    private readonly string _category;
    private readonly ILogSink[] _sinks;

    /// <summary>
    /// The sinks are copied here, so adding to or clearing the caller's list later never changes
    /// where this logger writes.
    /// </summary>
    public Logger(string category, System.Collections.Generic.IList<ILogSink> sinks)
    {
        if (sinks == null)
        {
            throw new System.ArgumentNullException(nameof(sinks));
        }

        _category = category ?? string.Empty;
        _sinks = new ILogSink[sinks.Count];
        sinks.CopyTo(_sinks, 0);
    }

    private Logger(string category, ILogSink[] sinks)
    {
        _category = category ?? string.Empty;
        _sinks = sinks;
    }

    /// <summary>
    /// A logger for the same sinks under exactly <paramref name="category"/>. The name replaces
    /// this logger's category rather than extending it, so readers can filter on the plain name.
    /// </summary>
    public Logger ForCategory(string category)
    {
        return new Logger(category, _sinks);
    }

    public void Information(string message, params LogField[] fields)
    {
        Write(LogLevel.Information, message, null, fields);
    }

    public void Warning(string message, params LogField[] fields)
    {
        Write(LogLevel.Warning, message, null, fields);
    }

    public void Error(string message, params LogField[] fields)
    {
        Write(LogLevel.Error, message, null, fields);
    }

    public void Error(string message, System.Exception exception, params LogField[] fields)
    {
        Write(LogLevel.Error, message, exception, fields);
    }

    public void Critical(string message, params LogField[] fields)
    {
        Write(LogLevel.Critical, message, null, fields);
    }

    public void Flush()
    {
        foreach (ILogSink sink in _sinks)
        {
            try
            {
                sink.Flush();
            }
            catch (System.Exception)
            {
                // One sink that cannot flush never keeps the others from flushing.
            }
        }
    }

    private void Write(LogLevel level, string message, System.Exception? exception, LogField[]? fields)
    {
        LogEvent logEvent = new LogEvent(System.DateTime.UtcNow, level, _category, message, fields, exception);
        foreach (ILogSink sink in _sinks)
        {
            try
            {
                sink.Write(logEvent);
            }
            catch (System.Exception)
            {
                // Logging runs inside error paths everywhere; a sink that fails (a full disk, a
                // closed console) must neither throw into the caller nor starve the other sinks.
            }
        }
    }
}
