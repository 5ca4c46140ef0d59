namespace Brinoto.Diagnostics.Logging;

/// <summary>
/// A destination for log events. A logger shares its sinks between threads, so every sink must
/// accept writes from several threads at once.
/// </summary>
public interface ILogSink : System.IDisposable
{
    void Write(LogEvent logEvent);

    /// <summary>Pushes anything the sink has buffered to its destination.</summary>
    void Flush();
}
