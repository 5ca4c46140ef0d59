using System;

namespace Brinoto.Platform.Processes
{
    /// <summary>The stream a line of process output came from.</summary>
    public enum ProcessStream
    {
        StandardOutput,
        StandardError,
    }

    /// <summary>
    /// One line a launched process wrote.
    /// </summary>
    public sealed class ProcessOutputEventArgs : EventArgs
    {
        public ProcessOutputEventArgs(ProcessStream stream, string line)
        {
            Stream = stream;
            Line = line;
        }

        public ProcessStream Stream { get; private set; }

        public string Line { get; private set; }
    }
}
