using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Brinoto.Platform.Interop;

namespace Brinoto.Platform.Processes
{
    /// <summary>
    /// Starts a program on the console user's desktop from a process running as LocalSystem,
    /// under that user's own token and environment. This is how a program started from a
    /// service reaches the user: a plain Process.Start would run it as SYSTEM in session 0,
    /// where nobody can see it.
    /// </summary>
    public static class InteractiveSessionLauncher
    {
        /// <summary>
        /// Starts the program and does not wait for it. Never throws for a refusal by Windows;
        /// the result says why nothing was started.
        /// </summary>
        public static InteractiveLaunchResult Start(string path, string workingDirectory)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("A program path is required.", "path");
            }

            uint session = NativeMethods.WTSGetActiveConsoleSessionId();
            if (session == NativeMethods.InvalidSessionId)
            {
                return new InteractiveLaunchResult(false, "Nobody is signed in at the console.");
            }

            IntPtr userToken = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            IntPtr environment = IntPtr.Zero;
            try
            {
                // Needs SE_TCB_NAME, which only LocalSystem holds.
                if (!NativeMethods.WTSQueryUserToken(session, out userToken))
                {
                    return Refused("The signed-in user's token could not be obtained", session);
                }

                if (!NativeMethods.DuplicateTokenEx(userToken, NativeMethods.MaximumAllowed, IntPtr.Zero,
                    NativeMethods.SecurityImpersonation, NativeMethods.TokenPrimary, out primaryToken))
                {
                    return Refused("The user's token could not be made a primary token", session);
                }

                // The user's own environment, so the program sees their profile folders and not
                // SYSTEM's.
                if (!NativeMethods.CreateEnvironmentBlock(out environment, primaryToken, false))
                {
                    return Refused("The user's environment could not be built", session);
                }

                NativeMethods.StartupInfo startup = new NativeMethods.StartupInfo();
                startup.cb = Marshal.SizeOf(typeof(NativeMethods.StartupInfo));
                startup.lpDesktop = @"winsta0\default";

                // CreateProcessAsUser may write into the command line, so it is passed in a
                // writable buffer.
                StringBuilder commandLine = new StringBuilder("\"" + path + "\"");
                NativeMethods.ProcessInformation process;
                if (!NativeMethods.CreateProcessAsUser(primaryToken, path, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    NativeMethods.CreateUnicodeEnvironment, environment,
                    string.IsNullOrEmpty(workingDirectory) ? null : workingDirectory,
                    ref startup, out process))
                {
                    return Refused("The program could not be started in the user's session", session);
                }

                NativeMethods.CloseHandle(process.hThread);
                NativeMethods.CloseHandle(process.hProcess);
                return new InteractiveLaunchResult(true, string.Format(CultureInfo.InvariantCulture,
                    "Started process {0} in session {1}.", process.dwProcessId, session));
            }
            finally
            {
                if (environment != IntPtr.Zero)
                {
                    NativeMethods.DestroyEnvironmentBlock(environment);
                }

                if (primaryToken != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(primaryToken);
                }

                if (userToken != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(userToken);
                }
            }
        }

        private static InteractiveLaunchResult Refused(string what, uint session)
        {
            int error = Marshal.GetLastWin32Error();
            return new InteractiveLaunchResult(false, string.Format(CultureInfo.InvariantCulture,
                "{0} (session {1}): {2}", what, session, new Win32Exception(error).Message));
        }
    }
}
