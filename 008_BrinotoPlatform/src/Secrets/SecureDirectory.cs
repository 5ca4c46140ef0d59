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
        /// <summary>Rights that let a principal change what is in a directory or who may.</summary>
        private const FileSystemRights ModifyingRights =
            FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes
            | FileSystemRights.WriteAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete
            | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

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

        /// <summary>
        /// True when no principal other than SYSTEM and Administrators is allowed to change the
        /// directory's contents or its rules.
        /// </summary>
        internal static bool IsRestricted(string path)
        {
            SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

            DirectorySecurity access = new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access);
            AuthorizationRuleCollection rules = access.GetAccessRules(true, true, typeof(SecurityIdentifier));
            foreach (FileSystemAccessRule rule in rules)
            {
                if (rule.AccessControlType != AccessControlType.Allow)
                {
                    continue;
                }

                SecurityIdentifier who = rule.IdentityReference as SecurityIdentifier;
                if (who != null && (who.Equals(system) || who.Equals(administrators)))
                {
                    continue;
                }

                if ((rule.FileSystemRights & ModifyingRights) != 0)
                {
                    return false;
                }
            }

            return true;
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
