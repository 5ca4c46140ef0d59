using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Brinoto.Platform.Secrets
{
    /// <summary>
    /// A directory only SYSTEM and Administrators may use, with the rules of its parent cut
    /// off. What is created inside inherits the same two rules.
    /// </summary>
    public static class SecureDirectory
    {
        /// <summary>
        /// Creates the directory if needed and replaces its access rules with full control
        /// for SYSTEM and Administrators only. False when the rules could not be set; the
        /// directory may then exist with the rules it inherited.
        /// </summary>
        public static bool EnsureCreated(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("A directory path is required.", "path");
            }

            try
            {
                DirectoryInfo directory = new DirectoryInfo(path);
                if (!directory.Exists)
                {
                    directory.Create();
                }

                DirectorySecurity access = new DirectorySecurity();
                // Protected without preserving inheritance: the parent's rules are dropped, leaving
                // only the two added below.
                access.SetAccessRuleProtection(true, false);
                access.AddAccessRule(InheritedFullControl(WellKnownSidType.LocalSystemSid));
                access.AddAccessRule(InheritedFullControl(WellKnownSidType.BuiltinAdministratorsSid));
                directory.SetAccessControl(access);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static FileSystemAccessRule InheritedFullControl(WellKnownSidType sid)
        {
            return new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);
        }
    }
}
