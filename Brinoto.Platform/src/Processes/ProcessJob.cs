using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Brinoto.Platform.Interop;

namespace Brinoto.Platform.Processes
{
    /// <summary>
    /// A Windows job object created with KILL_ON_JOB_CLOSE. Every process assigned to it, and
    /// every process those start, ends when the job is terminated or when its handle is closed,
    /// including when the owning service dies without cleaning up.
    /// </summary>
    public sealed class ProcessJob : IDisposable
    {
        private readonly object _gate = new object();
        private SafeJobHandle _handle;

        /// <summary>
        /// Creates the job. Throws <see cref="PlatformQueryException"/> when Windows refuses to
        /// create or configure it.
        /// </summary>
        public ProcessJob()
        {
            SafeJobHandle handle = NativeMethods.CreateJobObject(IntPtr.Zero, null);
            if (handle == null || handle.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                throw new PlatformQueryException("A job object could not be created: " + new Win32Exception(error).Message);
            }

            NativeMethods.JobObjectExtendedLimitInformationBlock limits = new NativeMethods.JobObjectExtendedLimitInformationBlock();
            limits.BasicLimitInformation.LimitFlags = NativeMethods.JobObjectLimitKillOnJobClose;
            uint size = (uint)Marshal.SizeOf(typeof(NativeMethods.JobObjectExtendedLimitInformationBlock));
            if (!NativeMethods.SetInformationJobObject(handle, NativeMethods.JobObjectExtendedLimitInformation, ref limits, size))
            {
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new PlatformQueryException("A job object could not be set to end its processes on close: " + new Win32Exception(error).Message);
            }

            _handle = handle;
        }

        /// <summary>
        /// Puts the process in the job. False when it has already exited, the job is disposed, or
        /// Windows refuses (for example a process already in a job that does not allow nesting).
        /// </summary>
        public bool TryAssign(Process process)
        {
            if (process == null)
            {
                throw new ArgumentNullException("process");
            }

            lock (_gate)
            {
                if (_handle == null)
                {
                    return false;
                }

                IntPtr processHandle;
                try
                {
                    processHandle = process.Handle;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
                catch (Win32Exception)
                {
                    return false;
                }

                bool assigned = NativeMethods.AssignProcessToJobObject(_handle, processHandle);
                GC.KeepAlive(process);
                return assigned;
            }
        }

        /// <summary>
        /// Ends every process in the job with the given exit code. Does nothing once the job is
        /// disposed; a job that is already empty is not an error.
        /// </summary>
        public void TerminateAll(int exitCode)
        {
            lock (_gate)
            {
                if (_handle == null)
                {
                    return;
                }

                NativeMethods.TerminateJobObject(_handle, unchecked((uint)exitCode));
            }
        }

        /// <summary>Closes the job, which ends any process still in it.</summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_handle == null)
                {
                    return;
                }

                _handle.Dispose();
                _handle = null;
            }
        }
    }
}
