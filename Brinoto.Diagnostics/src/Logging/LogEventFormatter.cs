using System.Globalization;
using System.Text;

namespace Brinoto.Diagnostics.Logging;

/// <summary>
/// Renders a log event as one line of text, the form every text sink writes:
/// <c>2026-03-01 12:30:45.123 WARN  [engine] engine stderr line="bad config" pid=4120</c>.
/// </summary>
public static class LogEventFormatter
{
    // A clock stamp with no date separator "T" and no zone letter, so the support redactor reads
    // it as a time and never as an address.
    private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff";

    public static string Format(LogEvent logEvent)
    {
        if (logEvent == null)
        {
            return string.Empty;
        }

        StringBuilder line = new StringBuilder(128);
        line.Append(logEvent.TimestampUtc.ToString(TimestampFormat, CultureInfo.InvariantCulture));
        line.Append(' ').Append(LevelName(logEvent.Level));
        line.Append(" [").Append(logEvent.Category).Append("] ");
        line.Append(OneLine(logEvent.Message));

        foreach (LogField field in logEvent.Fields)
        {
            if (field == null)
            {
                continue;
            }

            line.Append(' ').Append(field.Name).Append('=').Append(Quote(RenderValue(field.Value)));
        }

        if (logEvent.Exception != null)
        {
            // The whole exception, stack included, folded onto the event's line.
            line.Append(" exception=").Append(Quote(OneLine(logEvent.Exception.ToString())));
        }

        return line.ToString();
    }

    private static string LevelName(LogLevel level)
    {
        switch (level)
        {
            case LogLevel.Debug:
                return "DEBUG";
            case LogLevel.Information:
                return "INFO ";
            case LogLevel.Warning:
                return "WARN ";
            case LogLevel.Error:
                return "ERROR";
            case LogLevel.Critical:
                return "CRIT ";
            default:
                return ((int)level).ToString(CultureInfo.InvariantCulture);
        }
    }

    private static string RenderValue(object? value)
    {
        switch (value)
        {
            case null:
                return "null";
            case string text:
                return OneLine(text);
            case bool flag:
                return flag ? "true" : "false";
            case System.DateTime time:
                return time.ToString("o", CultureInfo.InvariantCulture);
            case System.IFormattable formattable:
                // Numbers, enums, Guid and TimeSpan, the same on every machine's culture.
                return OneLine(formattable.ToString(null, CultureInfo.InvariantCulture));
            default:
                return OneLine(value.ToString() ?? string.Empty);
        }
    }

    /// <summary>
    /// A value holding a space or a quote is quoted, with its own quotes escaped, so the field
    /// still reads as one name=value pair; an empty value is shown as "".
    /// </summary>
    private static string Quote(string value)
    {
        bool needsQuotes = value.Length == 0;
        foreach (char c in value)
        {
            if (char.IsWhiteSpace(c) || c == '"')
            {
                needsQuotes = true;
                break;
            }
        }

        return needsQuotes ? "\"" + value.Replace("\"", "\\\"") + "\"" : value;
    }

    /// <summary>
    /// Line breaks, with the indentation after them, become " | ", so multi-line text such as a
    /// stack trace stays on the event's line.
    /// </summary>
    private static string OneLine(string text)
    {
        if (text.IndexOf('\n') < 0 && text.IndexOf('\r') < 0)
        {
            return text;
        }

        StringBuilder folded = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '\r' || c == '\n')
            {
                while (i < text.Length && char.IsWhiteSpace(text[i]))
                {
                    i++;
                }

                if (i < text.Length && folded.Length > 0)
                {
                    folded.Append(" | ");
                }

                continue;
            }

            folded.Append(c);
            i++;
        }

        return folded.ToString();
    }
}
