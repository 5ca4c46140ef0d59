using System;
using System.Collections.Generic;

namespace Brinoto.Platform.Processes
{
    /// <summary>
    /// What to start: the executable, its arguments (quoted by the launcher), the working
    /// directory, and what to write to its standard input.
    /// </summary>
    public sealed class ProcessLaunchRequest
    {
        public ProcessLaunchRequest(string executablePath, IList<string> arguments, string workingDirectory)
        {
            if (string.IsNullOrEmpty(executablePath))
            {
                throw new ArgumentException("An executable path is required.", "executablePath");
            }

            ExecutablePath = executablePath;
            // The arguments are copied, so a caller that changes its list afterwards does not
            // change what is launched.
            Arguments = arguments == null ? new List<string>() : new List<string>(arguments);
            WorkingDirectory = workingDirectory;
        }

        public string ExecutablePath { get; private set; }

        /// <summary>One entry per argument, unquoted.</summary>
        public IList<string> Arguments { get; private set; }

        public string WorkingDirectory { get; private set; }

        /// <summary>Written to standard input, UTF-8 without a byte-order mark, right after start. Null writes nothing.</summary>
        public string StandardInput { get; set; }

        /// <summary>
        /// When false, standard input is closed once <see cref="StandardInput"/> is written; when
        /// true it stays open until <see cref="ILaunchedProcess.CloseStandardInput"/>.
        /// </summary>
        public bool KeepStandardInputOpen { get; set; }
    }
}
