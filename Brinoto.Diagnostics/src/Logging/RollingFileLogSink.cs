using System.IO;
using System.Text;

namespace Brinoto.Diagnostics.Logging;

/// <summary>
/// Appends formatted lines to a log file and rolls it over at a size limit: with service.log
/// and three retained files, the full file becomes service.1.log, the older ones move up to
/// service.2.log and service.3.log, the oldest is deleted, and writing starts on an empty
/// service.log.
/// </summary>
public sealed class RollingFileLogSink : ILogSink, System.IDisposable
{
    private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    private readonly string _path;
    private readonly long _maximumBytes;
    private readonly int _retainedFiles;
    private readonly object _gate = new object();
    private StreamWriter? _writer;
    private long _length;
    private bool _disposed;

    public RollingFileLogSink(string path, long maximumBytes, int retainedFiles)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new System.ArgumentNullException(nameof(path));
        }

        if (maximumBytes < 1)
        {
            throw new System.ArgumentOutOfRangeException(nameof(maximumBytes));
        }

        if (retainedFiles < 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(retainedFiles));
        }

        _path = Path.GetFullPath(path);
        _maximumBytes = maximumBytes;
        _retainedFiles = retainedFiles;
        string? directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        Open();
    }

    public void Write(LogEvent logEvent)
    {
        if (logEvent == null)
        {
            return;
        }

        string line = LogEventFormatter.Format(logEvent) + System.Environment.NewLine;
        long bytes = Utf8.GetByteCount(line);
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // A line that would carry the file past its limit goes to a fresh file. A file that is
            // still empty takes the line whatever its size, so one long line cannot roll forever.
            if (_length > 0 && _length + bytes > _maximumBytes)
            {
                Roll();
            }

            // Each line is flushed as written, so the file holds everything logged before a crash.
            _writer!.Write(line);
            _writer.Flush();
            _length += bytes;
        }
    }

    public void Flush()
    {
        lock (_gate)
        {
            if (!_disposed)
            {
                _writer!.Flush();
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _writer?.Dispose();
            _writer = null;
        }
    }

    /// <summary>The name of the <paramref name="number"/>th older file: service.log gives service.2.log.</summary>
    private string NumberedPath(int number)
    {
        string directory = Path.GetDirectoryName(_path) ?? string.Empty;
        string name = Path.GetFileNameWithoutExtension(_path) + "." + number.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + Path.GetExtension(_path);
        return Path.Combine(directory, name);
    }

    private void Open()
    {
        // Other processes may read the log, or delete it during uninstall, while it is open.
        FileStream stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        _length = stream.Length;
        _writer = new StreamWriter(stream, Utf8);
    }

    private void Roll()
    {
        _writer!.Dispose();
        _writer = null;
        try
        {
            if (_retainedFiles == 0)
            {
                File.Delete(_path);
                return;
            }

            File.Delete(NumberedPath(_retainedFiles));
            for (int number = _retainedFiles - 1; number >= 1; number--)
            {
                string older = NumberedPath(number);
                if (File.Exists(older))
                {
                    File.Move(older, NumberedPath(number + 1));
                }
            }

            File.Move(_path, NumberedPath(1));
        }
        finally
        {
            // Reopened even when a move failed, so logging goes on in the current file and the
            // roll is tried again on the next line.
            Open();
        }
    }
}
