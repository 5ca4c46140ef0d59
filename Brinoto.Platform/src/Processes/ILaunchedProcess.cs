using System;

namespace Brinoto.Platform.Processes
{
    /// <summary>
    /// A process started by an <see cref="IProcessLauncher"/>. Disposing it ends the process.
    /// </summary>
    public interface ILaunchedProcess : IDisposable
    {
        /// <summary>One line of standard output or standard error, without its line end.</summary>
        event EventHandler<ProcessOutputEventArgs> OutputReceived;

        /// <summary>Raised once when the process ends; the sender is this object.</summary>
        event EventHandler Exited;

        int ProcessId { get; }

        bool IsRunning { get; }

        /// <summary>The exit code once the process has ended, otherwise null.</summary>
        int? ExitCode { get; }

        /// <summary>Waits up to the timeout for the process to end; true if it has.</summary>
        bool WaitForExit(TimeSpan timeout);

        /// <summary>
        /// Waits up to the timeout for the process to end and, if it has, for its remaining
        /// output to be delivered; true if both happened.
        /// </summary>
        bool WaitForOutput(TimeSpan timeout);

        /// <summary>Closes the process's standard input, which some engines take as the signal to stop.</summary>
        void CloseStandardInput();

        /// <summary>Ends the process and anything it started.</summary>
        void Terminate();
    }
}
