/*
 * Writes each non-null log event to standard output as one formatted line. Flush and Dispose do
 * nothing, and an IOException from the console is swallowed rather than passed to the logger.
 */
using System;
using Brinoto.Diagnostics.Logging;

namespace Brinoto.Service
{
    internal sealed class ConsoleLogSink : ILogSink
    {
        public void Write(LogEvent logEvent)
        {
            if (logEvent == null)
            {
                return;
            }

            try
            {
                Console.WriteLine(LogEventFormatter.Format(logEvent));
            }
            catch (System.IO.IOException)
            {
                // A redirected console that has gone away is not our problem.
            }
        }

        public void Flush()
        {
        }

        public void Dispose()
        {
        }
    }
}
