using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Brinoto.Engines;
using Brinoto.Platform.Journal;

namespace Brinoto.Service.Connection
{
    /// <summary>
    /// Stages an engine configuration document under the state root for the engine to read,
    /// and removes it again. Where access is restricted, only SYSTEM and Administrators can
    /// read it.
    /// </summary>
    public sealed class TunnelConfigFile : IDisposable
    {
        /// <summary>
        /// A subdirectory rather than the state root itself, because a tunnel configuration
        /// holds a credential.
        /// </summary>
        public const string DirectoryName = "tunnel";

        private readonly string _root;
        private readonly bool _restrictAccess;

        private string _path;
        private bool _disposed;

        public TunnelConfigFile(string stateRoot, bool restrictAccess)
        {
            if (string.IsNullOrEmpty(stateRoot)) throw new ArgumentException("A state root is required.", "stateRoot");

            // Resolved to a full path once, so later changes to the working directory do not move
            // the file.
            _root = Path.Combine(Path.GetFullPath(stateRoot), DirectoryName);
            _restrictAccess = restrictAccess;
        }

        /// <summary>
        /// Where the document currently is, null once removed.
        /// </summary>
        public string CurrentPath
        {
            get { return _path; }
        }

        /// <summary>
        /// Writes the document and returns its path. A leftover of the same name is removed
        /// first; the file is then created new, so one that appears in between is not
        /// overwritten.
        /// </summary>
        public string Write(EngineConfigDocument document)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (_disposed) throw new ObjectDisposedException("TunnelConfigFile");

            EnsureRoot();

            // The document's name is checked against the root before anything is deleted or
            // created.
            string path = JournalPathGuard.Resolve(_root, document.FileName);

            // Last wins over leftovers of the same name, deliberately and in one place:
            // a required file that already exists would otherwise stop the connection on
            // account of its own debris. CreateNew below still refuses to touch a file
            // that appeared between these two calls.
            Remove(path);

            // CreateNew fails if a file is already present, and FileShare.None keeps readers out
            // while it is written.
            using (FileStream stream = new FileStream(path, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                // UTF-8 without a byte order mark, so the engine's parser does not see a leading
                // BOM.
                byte[] bytes = new UTF8Encoding(false).GetBytes(document.Content.Reveal());
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the engine can be told the path.
                stream.Flush(true);
            }

            // The file's permissions are set after the content is written, so for that interval it
            // carries the permissions inherited from the restricted directory.
            if (_restrictAccess) RestrictFile(path);

            _path = path;
            return path;
        }

        /// <summary>
        /// Removes the document. Ignoring a missing file makes this safe to call from both
        /// the success path and Dispose without tracking which ran.
        /// </summary>
        public void Remove()
        {
            if (_path == null) return;

            Remove(_path);
            _path = null;
        }

        /// <summary>
        /// Removes a document a previous attempt may have left behind under the fixed name.
        /// </summary>
        public void RemoveLeftovers()
        {
            try
            {
                if (!Directory.Exists(_root)) return;

                // Only this fixed name is cleaned; a document written under another name is not
                // touched here.
                Remove(JournalPathGuard.Resolve(_root, "tunnel.json"));
            }
            catch (JournalPathException)
            {
                // The name was refused by the path check; nothing is deleted.
            }
            catch (IOException)
            {
                // Left for the next run.
            }
        }

        public void Dispose()
        {
            if (_disposed) return;

            _disposed = true;
            Remove();
        }

        private void EnsureRoot()
        {
            // Restriction is applied to an existing directory as well, so files created inside
            // inherit only the restricted rules from the start.
            if (!Directory.Exists(_root)) Directory.CreateDirectory(_root);

            if (_restrictAccess) RestrictDirectory(_root);
        }

        private static void Remove(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (IOException)
            {
                // Already gone or locked by a reader that has not finished. Removal is
                // best-effort here.
            }
            catch (UnauthorizedAccessException)
            {
                // Best-effort as well.
            }
        }

        /// <summary>
        /// Only SYSTEM and Administrators, with inheritance from above cut off.
        /// </summary>
        private static void RestrictDirectory(string path)
        {
            DirectorySecurity access = new DirectorySecurity();
            // Protection without preserving inheritance drops every inherited rule, leaving only
            // the two added below.
            access.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            AddSystemAndAdministrators(access);

            DirectoryInfo directory = new DirectoryInfo(path);
            directory.SetAccessControl(access);
        }

        private static void RestrictFile(string path)
        {
            FileSecurity access = new FileSecurity();
            access.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            access.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            access.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl,
                AccessControlType.Allow));

            FileInfo file = new FileInfo(path);
            file.SetAccessControl(access);
        }

        private static void AddSystemAndAdministrators(DirectorySecurity security)
        {
            // These inheritance flags carry the rule down to files and subdirectories created
            // inside.
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
    }
}
