/*
 * Starts the engine executable with all three standard streams redirected, places it under a
 * ProcessJob straight away, and hands back a LaunchedProcess wrapper that owns both the Process
 * and the job. If any launch step fails, the process is killed, both objects are disposed and the
 * original exception is rethrown. The argument list is joined into one command line by quoting
 * each item under the Windows argument-parsing rules. LaunchedProcess subscribes to the stdout,
 * stderr and exit events before the asynchronous reads begin. It holds lines that arrive before
 * anyone subscribes and replays them to the first subscriber. Dispose unhooks the handlers,
 * terminates the process and disposes the process before the job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Brinoto.Platform.Processes
{
    /// <summary>
    /// Launches the engine with redirected standard streams.
    /// </summary>
    public sealed class WindowsProcessLauncher : IProcessLauncher
    {
        /// <inheritdoc />
        public ILaunchedProcess Launch(ProcessLaunchRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // File.Exists also returns false for a null or empty path or one the caller cannot
            // access, so all of these are reported as a missing executable.
            if (!File.Exists(request.ExecutablePath))
            {
                throw new PlatformQueryException("The engine executable does not exist at the expected location.");
            }

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = request.ExecutablePath;
            info.WorkingDirectory = request.WorkingDirectory;
            // Redirecting the standard streams requires UseShellExecute to be false.
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.RedirectStandardInput = true;
            // Each argument is quoted separately so that the child's parser splits the string back
            // into the same list.
            info.Arguments = BuildArgumentString(request.Arguments);
            info.StandardOutputEncoding = new UTF8Encoding(false);
            info.StandardErrorEncoding = new UTF8Encoding(false);

            // The job is created before the process so that the catch block below can dispose it
            // on every failure path; on success, ownership passes to LaunchedProcess.
            ProcessJob containment = new ProcessJob();
            Process process = null;
            try
            {
                process = new Process();
                process.StartInfo = info;
                process.EnableRaisingEvents = true;
                if (!process.Start())
                {
                    throw new PlatformQueryException("The engine process could not be started.");
                }

                // Join the containment right away. A process outside its job could outlive the service.
                if (!containment.TryAssign(process))
                {
                    // A failed assignment already kills the process here, and the catch block
                    // calls TryKill again; the second call is harmless because TryKill checks
                    // HasExited and swallows its own errors.
                    TryKill(process);
                    throw new PlatformQueryException("The engine process could not be placed under a job object, so it could outlive the service. It was terminated.");
                }

                return new LaunchedProcess(process, containment, request.StandardInput, request.KeepStandardInputOpen);
            }
            catch
            {
                // Any failure, including the PlatformQueryExceptions thrown above and one from the
                // LaunchedProcess constructor, ends up here; the bare throw keeps the original
                // stack trace.
                if (process != null)
                {
                    TryKill(process);
                    process.Dispose();
                }

                containment.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Follows the Windows rules for splitting a command line. For example, a\"b becomes
        /// "a\\\"b", C:\dir\ becomes "C:\dir\\", and the empty string becomes "" so that it is not
        /// lost as an argument.
        /// </summary>
        internal static string QuoteArgument(string argument)
        {
            if (argument == null)
            {
                throw new ArgumentNullException("argument");
            }

            // A non-empty argument with no space, tab, quote or backslash cannot be misread and is
            // passed through unchanged.
            if (argument.Length > 0 && argument.IndexOfAny(new char[] { ' ', '\t', '"', '\\' }) < 0)
            {
                return argument;
            }

            StringBuilder builder = new StringBuilder(argument.Length + 8);
            builder.Append('"');
            for (int i = 0; i < argument.Length; i++)
            {
                // Backslashes are counted as a run first, because what they mean depends on the
                // character that follows them.
                int backslashes = 0;
                while (i < argument.Length && argument[i] == '\\')
                {
                    backslashes++;
                    i++;
                }

                // Trailing backslashes are doubled so that the closing quote appended below still
                // ends the argument instead of being escaped.
                if (i == argument.Length)
                {
                    builder.Append('\\', backslashes * 2);
                    break;
                }

                if (argument[i] == '"')
                {
                    // Before a quote, 2n+1 backslashes yield n literal backslashes followed by an
                    // escaped quote.
                    builder.Append('\\', backslashes * 2 + 1);
                    builder.Append('"');
                }
                else
                {
                    // Backslashes that are not followed by a quote are literal and are copied as
                    // they are.
                    builder.Append('\\', backslashes);
                    builder.Append(argument[i]);
                }
            }

            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Joins the quoted arguments with single spaces; for example, run and my file become run
        /// "my file". A null element throws from QuoteArgument.
        /// </summary>
        internal static string BuildArgumentString(IList<string> arguments)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < arguments.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(QuoteArgument(arguments[i]));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Best-effort kill: InvalidOperationException (no process associated, or it has already
        /// exited) and Win32Exception (the kill was refused or the process is already exiting) are
        /// both ignored.
        /// </summary>
        private static void TryKill(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }

        private sealed class LaunchedProcess : ILaunchedProcess, IDisposable
        {
            private readonly Process _process;
            private readonly ProcessJob _job;
            /// <summary>
            /// _gate guards disposal and exit-state queries; _earlyGate guards the subscriber list
            /// together with the early-output queue, so a line is either queued or delivered, never
            /// lost between the two. _deliveryGate is held while lines are handed to subscribers, so
            /// a live line waits until the replay before it is done.
            /// </summary>
            private readonly object _gate = new object();
            /// <summary>
            /// Lines queued while there are no subscribers, capped at MaximumEarlyLines; in Raise,
            /// the 65th and later lines are dropped.
            /// </summary>
            private readonly Queue<ProcessOutputEventArgs> _early = new Queue<ProcessOutputEventArgs>();
            private readonly object _earlyGate = new object();
            private readonly object _deliveryGate = new object();
            /// <summary>
            /// Read and set only under _gate, so a second Dispose returns early and IsRunning
            /// reports false afterwards.
            /// </summary>
            private bool _disposed;
            /// <summary>
            /// Set to 1 through Interlocked.Exchange so that Exited is raised at most once.
            /// </summary>
            private int _exitRaised;
            private EventHandler<ProcessOutputEventArgs> _outputReceived;
            /// <summary>
            /// Once the early queue has been handed to a subscriber, nothing more is queued, even
            /// if every subscriber later leaves.
            /// </summary>
            private bool _replayed;

            // Output that arrives before anyone subscribes is held for the first subscriber. Holding it is
            // bounded, so a process that never gets a listener cannot grow memory without limit; lines past
            // this bound are simply dropped.
            private const int MaximumEarlyLines = 64;

            /// <summary>
            /// The handlers are attached before BeginOutputReadLine and BeginErrorReadLine so that
            /// no line can arrive unobserved. ProcessId is stored here so that later reads of it do
            /// not touch _process.
            /// </summary>
            internal LaunchedProcess(Process process, ProcessJob job, string standardInput, bool keepStandardInputOpen)
            {
                _process = process;
                _job = job;
                ProcessId = process.Id;
                _process.OutputDataReceived += OnOutput;
                _process.ErrorDataReceived += OnError;
                _process.Exited += OnExited;
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
                // Standard input is written last, after the readers are running.
                WriteStandardInput(standardInput, keepStandardInputOpen);
            }

            /// <summary>
            /// The lock order is always _deliveryGate, then _earlyGate. Raise takes _earlyGate,
            /// releases it, and only then takes _deliveryGate, so the two paths cannot deadlock.
            /// For example, if three lines are queued when A subscribes, A receives all three
            /// before any live line, and a later subscriber B receives none of them.
            /// </summary>
            public event EventHandler<ProcessOutputEventArgs> OutputReceived
            {
                add
                {
                    // Early output is replayed onto the first subscriber, in order and exactly once,
                    // before any live line. The handlers run after _earlyGate is released, so a
                    // subscriber cannot wedge the reader threads while they queue lines.
                    ProcessOutputEventArgs[] replay = null;
                    lock (_deliveryGate)
                    {
                        lock (_earlyGate)
                        {
                            _outputReceived += value;
                            // If the first subscriber finds the queue empty, _replayed stays
                            // false. The queue can then refill only after every subscriber has
                            // left.
                            if (!_replayed && _early.Count > 0)
                            {
                                _replayed = true;
                                replay = _early.ToArray();
                                _early.Clear();
                            }
                        }

                        // Replay runs outside _earlyGate; a handler that throws is ignored so the
                        // remaining lines are still delivered.
                        if (replay == null || value == null)
                        {
                            return;
                        }

                        // A live line in Raise waits on _deliveryGate, which this loop holds, so
                        // replayed lines always arrive first.
                        for (int i = 0; i < replay.Length; i++)
                        {
                            try
                            {
                                value(this, replay[i]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }

                // Removal takes only _earlyGate, so a handler that Raise captured just before the
                // removal may still receive one more line.
                remove
                {
                    lock (_earlyGate)
                    {
                        _outputReceived -= value;
                    }
                }
            }

            public event EventHandler Exited;

            public int ProcessId { get; private set; }

            /// <summary>
            /// Reports false after Dispose, or when HasExited throws because no process is
            /// associated.
            /// </summary>
            public bool IsRunning
            {
                get
                {
                    lock (_gate)
                    {
                        if (_disposed)
                        {
                            return false;
                        }

                        try
                        {
                            return !_process.HasExited;
                        }
                        catch (InvalidOperationException)
                        {
                            return false;
                        }
                    }
                }
            }

            public int? ExitCode
            {
                get
                {
                    lock (_gate)
                    {
                        try
                        {
                            // Null while the process is still running, or when the Process object
                            // can no longer answer.
                            return _process.HasExited ? (int?)_process.ExitCode : null;
                        }
                        catch (InvalidOperationException)
                        {
                            return null;
                        }
                    }
                }
            }

            public bool WaitForExit(TimeSpan timeout)
            {
                try
                {
                    // A negative timeout is clamped to zero, which turns the call into a poll.
                    // InvalidOperationException is read as the process having already ended.
                    return _process.WaitForExit((int)Math.Max(0d, timeout.TotalMilliseconds));
                }
                catch (InvalidOperationException)
                {
                    return true;
                }
            }

            public bool WaitForOutput(TimeSpan timeout)
            {
                try
                {
                    // On timeout this returns false without waiting for output to drain.
                    if (!_process.WaitForExit((int)Math.Max(0d, timeout.TotalMilliseconds)))
                    {
                        return false;
                    }

                    // `Process.WaitForExit(Int32)` does not wait for the asynchronous reads of standard output
                    // and standard error that raise OutputReceived; the parameterless overload does.
                    _process.WaitForExit();
                    return true;
                }
                catch (InvalidOperationException)
                {
                    // Both catches treat an error as the process having finished, so callers do
                    // not block on a process they can no longer observe.
                    return true;
                }
                catch (SystemException)
                {
                    return true;
                }
            }

            public void CloseStandardInput()
            {
                // Closing flushes whatever is still buffered before the write end goes away.
                try
                {
                    // Errors from a stream that is already closed or disposed, or one that cannot
                    // be used, are ignored, so repeated calls are harmless.
                    _process.StandardInput.Close();
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            public void Terminate()
            {
                // The whole job is ended first with exit code 1; the direct Kill that follows is a
                // fallback for the main process only.
                _job.TerminateAll(1);
                try
                {
                    if (!_process.HasExited)
                    {
                        _process.Kill();
                    }
                }
                catch (InvalidOperationException)
                {
                }
                catch (System.ComponentModel.Win32Exception)
                {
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

                    // The flag is set inside the lock, but the teardown below runs outside it, so
                    // a concurrent IsRunning call is not blocked while the process is killed.
                    _disposed = true;
                }

                try
                {
                    // The handlers are unhooked before Terminate, so the kill raises neither
                    // Exited nor output to subscribers.
                    _process.OutputDataReceived -= OnOutput;
                    _process.ErrorDataReceived -= OnError;
                    _process.Exited -= OnExited;
                }
                catch (InvalidOperationException)
                {
                }

                Terminate();
                try
                {
                    _process.Dispose();
                }
                catch (InvalidOperationException)
                {
                }

                // The job is disposed after the Process, last of all the teardown steps.
                _job.Dispose();
            }

            /// <summary>
            /// The content is written as UTF-8 without a byte order mark directly on the base
            /// stream. If keepOpen is false, disposing the writer also closes the stream, so the
            /// child sees end of input. With keepOpen set, the stream stays open for a later
            /// CloseStandardInput.
            /// </summary>
            private void WriteStandardInput(string content, bool keepOpen)
            {
                try
                {
                    if (!string.IsNullOrEmpty(content))
                    {
                        StreamWriter writer = new StreamWriter(_process.StandardInput.BaseStream, new UTF8Encoding(false));
                        writer.Write(content);
                        writer.Flush();
                        if (!keepOpen)
                        {
                            writer.Dispose();
                        }
                    }
                    else if (!keepOpen)
                    {
                        // With nothing to write and keepOpen false, input is closed right away so
                        // that a child reading stdin does not wait forever.
                        _process.StandardInput.Close();
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }

            private void OnOutput(object sender, DataReceivedEventArgs e)
            {
                Raise(ProcessStream.StandardOutput, e.Data);
            }

            private void OnError(object sender, DataReceivedEventArgs e)
            {
                Raise(ProcessStream.StandardError, e.Data);
            }

            private void Raise(ProcessStream stream, string line)
            {
                // A null line marks the end of that stream, not an output line.
                if (line == null)
                {
                    return;
                }

                ProcessOutputEventArgs args = new ProcessOutputEventArgs(stream, line);
                EventHandler<ProcessOutputEventArgs> handler;
                lock (_earlyGate)
                {
                    // The handler snapshot and the decision to queue are made under the same lock
                    // as subscription, so a line is either queued for replay or delivered, never
                    // both.
                    handler = _outputReceived;
                    if (handler == null)
                    {
                        if (!_replayed && _early.Count < MaximumEarlyLines)
                        {
                            _early.Enqueue(args);
                        }

                        return;
                    }
                }

                lock (_deliveryGate)
                {
                    try
                    {
                        // A throwing subscriber is ignored so that the reader thread keeps
                        // delivering later lines.
                        handler(this, args);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            private void OnExited(object sender, EventArgs e)
            {
                // Only the first exit notification reaches subscribers; any repeat is dropped
                // here.
                if (Interlocked.Exchange(ref _exitRaised, 1) != 0)
                {
                    return;
                }

                EventHandler handler = Exited;
                if (handler != null)
                {
                    try
                    {
                        handler(this, EventArgs.Empty);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
