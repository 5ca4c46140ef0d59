using System;
using System.Collections.Generic;
using System.IO;

namespace Brinoto.Updater
{
    /// <summary>
    /// Moves, restores and removes directory trees.
    /// </summary>
    /// <remarks>
    /// <see cref="Directory.Move(string, string)"/> throws <see cref="IOException"/> when source
    /// and destination are on different volumes or when something inside the tree is locked.
    /// In that case the tree is copied and the source deleted instead.
    /// </remarks>
    public static class DirectoryTransfer
    {
        /// <summary>Move an existing directory, copying instead when it cannot be moved.</summary>
        public static void Move(string source, string destination)
        {
            try
            {
                Directory.Move(source, destination);
                return;
            }
            catch (IOException)
            {
                // Different volume, or something inside it is locked.
            }

            // Directory.Move fell through, so the tree is copied and the source removed. The copy
            // throws on the first failing file before the delete runs, which leaves the source
            // intact and the destination partly filled.
            Copy(source, destination);
            Directory.Delete(source, recursive: true);
        }

        /// <summary>Copy a directory tree. A file that cannot be copied stops the copy.</summary>
        public static void Copy(string source, string destination)
        {
            // The arguments are checked before anything is created, so a missing path never
            // produces a stray directory.
            if (string.IsNullOrEmpty(source))
            {
                throw new ArgumentException("A source is required.", "source");
            }
            if (string.IsNullOrEmpty(destination))
            {
                throw new ArgumentException("A destination is required.", "destination");
            }

            Directory.CreateDirectory(destination);

            // Every directory is created first, including empty ones, so each file copy below
            // always finds its parent already present.
            foreach (string directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Rebase(source, destination, directory));
            }

            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Any existing file at the destination is overwritten. A failure here is not
                // caught and stops the copy partway.
                File.Copy(file, Rebase(source, destination, file), overwrite: true);
            }
        }

        /// <summary>
        /// Copy a previous installation over <paramref name="install"/>, overwriting what is
        /// there.
        /// </summary>
        /// <remarks>
        /// A file that cannot be overwritten because of an <see cref="IOException"/> or
        /// <see cref="UnauthorizedAccessException"/> is skipped when a file of that name is
        /// already present at the destination. When nothing is there, the failure stops the
        /// restore.
        /// </remarks>
        public static void Restore(string backup, string install)
        {
            Directory.CreateDirectory(install);

            foreach (string directory in Directory.GetDirectories(backup, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Rebase(backup, install, directory));
            }

            foreach (string file in Directory.GetFiles(backup, "*", SearchOption.AllDirectories))
            {
                string destination = Rebase(backup, install, file);

                // Only a file that is actually present at the destination is kept. A missing file
                // still has to fail, because a restore without it would leave an incomplete
                // installation.
                try
                {
                    File.Copy(file, destination, overwrite: true);
                }
                catch (IOException)
                {
                    // The file is probably in use; a copy that is already there is kept.
                    if (!File.Exists(destination))
                    {
                        throw;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    if (!File.Exists(destination))
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>Delete a directory tree if it exists. Locked files are left behind.</summary>
        /// <remarks>
        /// Swallows <see cref="IOException"/> and <see cref="UnauthorizedAccessException"/>
        /// without reporting what was left behind.
        /// </remarks>
        public static void TryDelete(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    // A recursive delete that fails partway leaves part of the tree behind, and
                    // the caller is never told.
                    Directory.Delete(path, recursive: true);
                }
            }
            catch (IOException)
            {
                // A file is in use. Leaving it is better than guessing.
            }
            catch (UnauthorizedAccessException)
            {
                // A file belongs to someone else.
            }
        }

        /// <summary>
        /// Every file under a tree, relative to it.
        /// </summary>
        /// <remarks>
        /// Returns an empty list when the tree does not exist.
        /// </remarks>
        public static IList<string> RelativeFiles(string root)
        {
            List<string> files = new List<string>();
            if (!Directory.Exists(root))
            {
                return files;
            }

            // The separator is trimmed and then added back, so a root given as "C:\A" or "C:\A\"
            // yields the same prefix. For example, "C:\A\b\c.txt" becomes "b\c.txt".
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
                             + Path.DirectorySeparatorChar;

            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                files.Add(Path.GetFullPath(file).Substring(prefix.Length));
            }
            return files;
        }

        private static string Rebase(string source, string destination, string path)
        {
            // Both paths are resolved with GetFullPath so the prefix length matches. The path
            // passed in must lie under the source, otherwise Substring would cut the wrong
            // characters.
            string root = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar)
                        + Path.DirectorySeparatorChar;
            string relative = Path.GetFullPath(path).Substring(root.Length);
            return Path.Combine(destination, relative);
        }
    }
}
