using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brinoto.Diagnostics.Logging;
using Brinoto.Diagnostics.Redaction;
using Xunit;

namespace Brinoto.Tests.Diagnostics;

public sealed class LoggingTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "brinoto-log-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, true);
        }
    }

    [Fact]
    public void CategoryLoggersFeedTheFileAndTheRecentWindow()
    {
        string path = Path.Combine(_directory, "logs", "service.log");
        RecentLogSink recent = new RecentLogSink();
        List<ILogSink> sinks = new List<ILogSink> { new RollingFileLogSink(path, 4 * 1024 * 1024, 3), recent };
        Logger service = new Logger("service", sinks);
        DateTime before = DateTime.UtcNow.AddSeconds(-1);

        service.Information("host starting", new LogField("version", new Version(1, 2, 3, 4)));
        service.ForCategory("connection").Warning("server unreachable",
            new LogField("host", "10.1.2.3"), new LogField("attempt", 2), new LogField("manual", true));
        service.ForCategory("connection").ForCategory("engine.output").Information("engine stdout", new LogField("line", "ok"));
        service.Flush();
        foreach (ILogSink sink in sinks)
        {
            sink.Dispose();
        }

        // Categories are exact names: "engine.output" is not part of "connection" or "engine".
        IList<string> lines = recent.Since(before, new HashSet<string> { "service", "connection", "engine" });
        Assert.Equal(2, lines.Count);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} INFO  \[service\] host starting version=1\.2\.3\.4$", lines[0]);
        Assert.EndsWith("WARN  [connection] server unreachable host=10.1.2.3 attempt=2 manual=true", lines[1]);
        Assert.Equal(3, recent.Since(before, null).Count);
        Assert.Equal(recent.Since(before, null), File.ReadAllLines(path));

        // The support redactor masks the address and keeps the clock stamp and the version.
        string redacted = SupportTextRedactor.Redact(lines[1]);
        Assert.Equal(lines[1].Substring(0, 23), redacted.Substring(0, 23));
        Assert.Contains("host=[address] attempt=2", redacted);
        Assert.EndsWith("version=1.2.3.4", SupportTextRedactor.Redact(lines[0]));
    }

    [Fact]
    public void EventWithExceptionAndSpacedValuesStaysOnOneLine()
    {
        RecentLogSink recent = new RecentLogSink();
        Logger logger = new Logger("ipc", new List<ILogSink> { recent });
        Exception failure;
        try
        {
            throw new InvalidOperationException("first line\r\nsecond line");
        }
        catch (InvalidOperationException ex)
        {
            failure = ex;
        }

        logger.Error("An IPC handler threw", failure, new LogField("method", "status.get"),
            new LogField("detail", "say \"no\""), new LogField("empty", ""), new LogField("none", null));

        string line = Assert.Single(recent.Since(DateTime.MinValue, null));
        Assert.DoesNotContain("\n", line);
        Assert.Contains("ERROR [ipc] An IPC handler threw method=status.get detail=\"say \\\"no\\\"\" empty=\"\" none=null exception=\"System.InvalidOperationException: first line | second line | at ", line);
    }

    [Fact]
    public void FailingSinkNeitherThrowsNorStarvesTheOthers()
    {
        RecentLogSink recent = new RecentLogSink();
        Logger logger = new Logger("service", new List<ILogSink> { new ThrowingSink(), recent });

        logger.Critical("journal unreadable");
        logger.Flush();

        Assert.Single(recent.Since(DateTime.MinValue, null));
    }

    [Fact]
    public void RecentWindowKeepsTheNewestLinesOldestFirst()
    {
        RecentLogSink recent = new RecentLogSink(3);
        DateTime start = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        for (int i = 0; i < 5; i++)
        {
            recent.Write(new LogEvent(start.AddSeconds(i), LogLevel.Information, "t", "line " + i, null, null));
        }

        recent.Write(null);

        Assert.Equal(new[] { "line 2", "line 3", "line 4" }, recent.Since(start, null).Select(Message));
        Assert.Equal(new[] { "line 3", "line 4" }, recent.Since(start.AddSeconds(3), null).Select(Message));
    }

    [Fact]
    public void FileRollsAtItsSizeAndKeepsTheRetainedFiles()
    {
        string path = Path.Combine(_directory, "service.log");
        DateTime stamp = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        Func<int, LogEvent> numbered = i => new LogEvent(stamp, LogLevel.Information, "t", "line " + i, null, null);
        long lineBytes = LogEventFormatter.Format(numbered(0)).Length + Environment.NewLine.Length;
        long maximum = 2 * lineBytes + 1;

        RollingFileLogSink sink = new RollingFileLogSink(path, maximum, 2);
        for (int i = 0; i <= 6; i++)
        {
            sink.Write(numbered(i));
        }

        sink.Dispose();
        Assert.Equal(new[] { "line 6" }, Lines(path));
        Assert.Equal(new[] { "line 4", "line 5" }, Lines(Path.Combine(_directory, "service.1.log")));
        Assert.Equal(new[] { "line 2", "line 3" }, Lines(Path.Combine(_directory, "service.2.log")));
        Assert.False(File.Exists(Path.Combine(_directory, "service.3.log")));

        // A new sink counts what the file already holds: line 7 still fits, line 8 rolls.
        sink = new RollingFileLogSink(path, maximum, 2);
        sink.Write(numbered(7));
        sink.Write(numbered(8));
        sink.Dispose();
        sink.Write(numbered(9));
        Assert.Equal(new[] { "line 8" }, Lines(path));
        Assert.Equal(new[] { "line 6", "line 7" }, Lines(Path.Combine(_directory, "service.1.log")));
        Assert.Equal(new[] { "line 4", "line 5" }, Lines(Path.Combine(_directory, "service.2.log")));
        Assert.All(Directory.GetFiles(_directory), file => Assert.True(new FileInfo(file).Length <= maximum));
    }

    private static string Message(string line) => line.Substring(line.IndexOf("] ", StringComparison.Ordinal) + 2);

    private static IEnumerable<string> Lines(string path) => File.ReadAllLines(path).Select(Message);

    private sealed class ThrowingSink : ILogSink
    {
        public void Write(LogEvent logEvent) => throw new IOException("disk full");

        public void Flush() => throw new IOException("disk full");

        public void Dispose()
        {
        }
    }
}
