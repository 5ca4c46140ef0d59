using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Brinoto.Platform.Interop;

namespace Brinoto.Platform.Access
{
    /// <summary>
    /// The accounts signed in to this machine, at the console or remotely, connected or not.
    /// </summary>
    public static class InteractiveUsers
    {
        /// <summary>
        /// One SID per signed-in account. Empty unless this process runs as LocalSystem, since
        /// only LocalSystem is given a session's user token.
        /// </summary>
        public static IList<SecurityIdentifier> Active()
        {
            List<SecurityIdentifier> users = new List<SecurityIdentifier>();
            IntPtr sessions;
            uint count;
            // Sessions that cannot be listed give the empty list, which the caller reports.
            if (!NativeMethods.WTSEnumerateSessions(IntPtr.Zero, 0, 1, out sessions, out count))
            {
                return users;
            }

            try
            {
                int size = Marshal.SizeOf(typeof(NativeMethods.WtsSessionInfo));
                for (int i = 0; i < count; i++)
                {
                    NativeMethods.WtsSessionInfo session = (NativeMethods.WtsSessionInfo)Marshal.PtrToStructure(
                        new IntPtr(sessions.ToInt64() + i * size), typeof(NativeMethods.WtsSessionInfo));
                    if (session.State != NativeMethods.WtsActive && session.State != NativeMethods.WtsDisconnected)
                    {
                        continue;
                    }

                    SecurityIdentifier user = UserOf(session.SessionId);
                    if (user != null && !users.Contains(user))
                    {
                        users.Add(user);
                    }
                }
            }
            finally
            {
                NativeMethods.WTSFreeMemory(sessions);
            }

            return users;
        }

        /// <summary>The session's user, or null for a session nobody is signed in to.</summary>
        private static SecurityIdentifier UserOf(uint sessionId)
        {
            IntPtr token;
            if (!NativeMethods.WTSQueryUserToken(sessionId, out token))
            {
                return null;
            }

            try
            {
                using (WindowsIdentity identity = new WindowsIdentity(token))
                {
                    return identity.User;
                }
            }
            finally
            {
                NativeMethods.CloseHandle(token);
            }
        }
    }
}
