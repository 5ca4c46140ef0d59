/*
 * Keeps the newest formatted log lines in a fixed-size array that overwrites its oldest entry once
 * full. Write stores each event under a lock, and Since replays the stored lines oldest first
 * under the same lock, filtered by time and category.
 */
namespace Brinoto.Diagnostics.Logging;

/// <summary>
/// An in-memory ring buffer of the most recent formatted log lines, so the latest part of the log
/// can be shown on screen or filtered without reading the log file.
/// </summary>
public sealed class RecentLogSink : ILogSink, System.IDisposable
{
    public const int DefaultCapacity = 800;

    /// <summary>
    /// Circular storage: _next is the slot the next write fills, and _count, capped at the array
    /// length, is how many slots hold lines.
    /// </summary>
    private readonly RecentLine[] _lines;
    private readonly object _gate = new object();
    private int _next;
    private int _count;

    public RecentLogSink() : this(DefaultCapacity)
    {
    }

    public RecentLogSink(int capacity)
    {
        if (capacity < 1)
        {
            throw new System.ArgumentOutOfRangeException(nameof(capacity));
        }

        _lines = new RecentLine[capacity];
    }

    public void Write(LogEvent logEvent)
    {
        if (logEvent == null)
        {
            return;
        }

        RecentLine line = new RecentLine(logEvent.TimestampUtc, logEvent.Category, LogEventFormatter.Format(logEvent));
        lock (_gate)
        {
            _lines[_next] = line;
            _next = (_next + 1) % _lines.Length;
            if (_count < _lines.Length)
            {
                _count++;
            }
        }
    }

    /// <summary>
    /// Oldest-first lines at or after <paramref name="fromUtc"/>, optionally only in the named
    /// categories.
    /// </summary>
    public System.Collections.Generic.IList<string> Since(System.DateTime fromUtc, System.Collections.Generic.ICollection<string>? categories)
    {
        System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
        lock (_gate)
        {
            // Index of the oldest stored line: with capacity 4, _next 1 and _count 4, start is (1
            // - 4 + 4) % 4 = 1. Adding the length keeps the value non-negative before the modulo.
            int start = (_next - _count + _lines.Length) % _lines.Length;
            for (int i = 0; i < _count; i++)
            {
                RecentLine line = _lines[(start + i) % _lines.Length];
                // Lines are kept in arrival order, not timestamp order, so each stored line is
                // checked rather than stopping at the first one that passes.
                if (line.TimestampUtc < fromUtc)
                {
                    continue;
                }

                if (categories != null && !categories.Contains(line.Category))
                {
                    continue;
                }

                lines.Add(line.Text);
            }
        }

        return lines;
    }

    public void Flush()
    {
    }

    public void Dispose()
    {
    }

    private struct RecentLine
    {
        public System.DateTime TimestampUtc;
        public string Category;
        public string Text;

        public RecentLine(System.DateTime timestampUtc, string category, string text)
        {
            TimestampUtc = timestampUtc;
            // A null category or text becomes empty, so a null category only matches an
            // empty-string entry in the filter.
            Category = category ?? string.Empty;
            Text = text ?? string.Empty;
        }
    }
}
