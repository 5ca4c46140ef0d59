using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Brinoto.Service
{
    /// <summary>
    /// The only place Brinoto deletes files.
    /// </summary>
    /// <remarks>
    /// <c>ProgramData\Brinoto\</c> holds the profiles, subscriptions and every setting.
    /// <para>
    /// It is the single most destructive thing the project does, so it is refused unless
    /// <paramref name="root"/> resolves to a directory named <see cref="ExpectedName"/>
    /// directly inside the expected parent (<c>%ProgramData%</c> in production), and is
    /// not itself a link. An empty string or a bare drive is refused.
    /// </para>
    /// <para>
    /// Files that cannot be deleted are left where they are rather than aborting:
    /// removing the rest is more useful than refusing, and what is left can be deleted
    /// by hand.
    /// </para>
    /// </remarks>
    public static class UserDataRemoval
    {
        /// <summary>
        /// The final name of a data directory this product can have created.
        /// </summary>
        /// <remarks>
        /// Compared case-insensitively, because NTFS folds case.
        /// </remarks>
        public const string ExpectedName = "Brinoto";

        /// <summary>
        /// Removes the user's servers, subscriptions and settings and returns what
        /// became of them, one line per outcome, for the uninstaller to show.
        /// </summary>
        public static IList<string> Run()
        {
            // The root and its required parent come from separate sources. A data root that has
            // drifted away from ProgramData is refused instead of deleted.
            return Run(ServicePaths.DataRoot, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        }

        /// <summary>
        /// <see cref="Run()"/>, for <paramref name="root"/> and the directory it has to
        /// sit in — the machine's own <c>ProgramData</c> in production. Internal so a
        /// test can remove only what it created.
        /// </summary>
        internal static IList<string> Run(string root, string expectedParent)
        {
            var lines = new List<string>();

            // The check comes before any existence test, so a wrong path is reported as refused
            // even when it does not exist.
            if (!IsRemovable(root, expectedParent, out string full))
            {
                lines.Add("Refused to remove " + Describe(root) + ": it is not this product's data directory.");
                return lines;
            }

            // A missing directory is not a failure. Running twice gives the refusal-free "nothing
            // to remove" line the second time.
            if (!Directory.Exists(full))
            {
                lines.Add("There was no data directory to remove.");
                return lines;
            }

            int removed = 0;
            int failed = 0;
            // Failures are counted but never stop the walk. Every deletable file is removed even
            // when some are locked.
            RemoveTree(full, ref removed, ref failed);

            // The result is judged by whether the directory still exists, not by the counter. A
            // failure on something that later vanished does not turn a full removal into a partial
            // one.
            if (Directory.Exists(full))
            {
                // Counts every item that failed, files and directories alike. A locked file also
                // makes each of its parents fail to delete, so one locked file two levels deep
                // reports 3.
                lines.Add("The data directory could not be fully removed: " + failed.ToString(CultureInfo.InvariantCulture) + " item(s) were in use. What is left can be deleted by hand.");
            }
            else
            {
                lines.Add("Removed the user's servers, subscriptions and settings (" + removed.ToString(CultureInfo.InvariantCulture) + " file(s)).");
            }

            return lines;
        }

        /// <summary>
        /// Whether <paramref name="root"/> is a directory this product can have created
        /// for itself, and not somewhere else that only looks like one.
        /// </summary>
        /// <remarks>
        /// Both paths are resolved to their absolute form first, so <c>..\</c> in the
        /// middle of a path is not taken at the caller's word. The resolved root's parent
        /// must then equal the resolved expected parent, its own name must be
        /// <see cref="ExpectedName"/>, both compared case-insensitively, and the root must
        /// not be a reparse point, because a link could point anywhere.
        /// </remarks>
        /// <param name="full">The resolved path, when the answer is yes; otherwise <see cref="string.Empty"/>.</param>
        internal static bool IsRemovable(string root, string expectedParent, out string full)
        {
            // Set first so that every early refusal leaves it empty. The caller must use it only
            // when the result is true.
            full = string.Empty;

            string resolved = Resolve(root);
            string parent = Resolve(expectedParent);
            // An unresolvable path on either side refuses the removal. An empty expected parent
            // can therefore never match a root sitting at a drive's top level.
            if (resolved.Length == 0 || parent.Length == 0)
            {
                return false;
            }

            // GetDirectoryName returns null for a root such as C:\. The null is mapped to empty
            // and refused just below.
            string directory = Path.GetDirectoryName(resolved) ?? string.Empty;
            if (directory.Length == 0)
            {
                return false; // a bare drive has no parent to check and nothing to name
            }

            // Exact equality, so a match only counts for a direct child. ProgramData\x\Brinoto
            // is refused even though it lies underneath.
            if (!string.Equals(directory, parent, StringComparison.OrdinalIgnoreCase))
            {
                return false; // not inside the expected parent
            }

            if (!string.Equals(Path.GetFileName(resolved), ExpectedName, StringComparison.OrdinalIgnoreCase))
            {
                return false; // not the product's directory, whatever is being called it
            }

            // Only the root is tested here. Links further down are handled separately while the
            // tree is walked.
            try
            {
                var info = new DirectoryInfo(resolved);
                if (IsLink(info))
                {
                    return false; // a link could point anywhere
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }

            full = resolved;
            return true;
        }

        /// <summary>
        /// The absolute form of <paramref name="path"/>, without trailing slashes, or
        /// <see cref="string.Empty"/> when there is nothing safe to say it is — which is
        /// also the answer for a path so long it cannot be resolved.
        /// </summary>
        private static string Resolve(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            try
            {
                // Trailing separators are trimmed so that C:\ProgramData\ and C:\ProgramData
                // compare equal. C:\ trims to C:, whose GetDirectoryName is null.
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
            catch (NotSupportedException)
            {
                return string.Empty;
            }
            catch (PathTooLongException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Deletes files first, then subdirectories depth-first, then the directory itself. A
        /// directory that still holds anything is left, with its failed delete counted.
        /// </summary>
        private static void RemoveTree(string directory, ref int files, ref int failures)
        {
            string[] entries;
            try
            {
                entries = Directory.GetFiles(directory);
            }
            catch (IOException)
            {
                failures++;
                // The directory is unreadable, so its subtree is not attempted. The directory
                // itself is left in place and counted once.
                return;
            }
            catch (UnauthorizedAccessException)
            {
                failures++;
                return;
            }

            foreach (string file in entries)
            {
                if (RemoveFile(file))
                {
                    files++;
                }
                else
                {
                    failures++;
                }
            }

            string[] children;
            try
            {
                children = Directory.GetDirectories(directory);
            }
            catch (IOException)
            {
                failures++;
                return;
            }
            catch (UnauthorizedAccessException)
            {
                failures++;
                return;
            }

            foreach (string child in children)
            {
                bool link;
                try
                {
                    // The link test must run before any recursion. DirectoryInfo.Attributes
                    // describes the link entry, not its target.
                    link = IsLink(new DirectoryInfo(child));
                }
                catch (IOException)
                {
                    failures++;
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    failures++;
                    continue;
                }

                if (link)
                {
                    // Only the link's own entry is deleted. Recursing would delete the
                    // target's contents too — which is what the user asked for only when
                    // the target happens to live under the same root.
                    RemoveEmptyDirectory(child, ref failures);
                }
                else
                {
                    RemoveTree(child, ref files, ref failures);
                }
            }

            RemoveEmptyDirectory(directory, ref failures);
        }

        private static bool RemoveFile(string path)
        {
            try
            {
                var info = new FileInfo(path);
                // File.Delete throws UnauthorizedAccessException for read-only files, so the flag
                // is cleared first. Exists guards against the file vanishing since it was listed.
                if (info.Exists && (info.Attributes & FileAttributes.ReadOnly) != 0)
                {
                    info.Attributes &= ~FileAttributes.ReadOnly;
                }

                File.Delete(path);
                return true;
            }
            catch (IOException)
            {
                return false; // in use, or locked by something else — left where it is
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static void RemoveEmptyDirectory(string path, ref int failures)
        {
            try
            {
                // Non-recursive on purpose. Only directories already emptied by the walk can go,
                // which keeps every deletion under the explicit link checks.
                Directory.Delete(path, false);
            }
            catch (IOException)
            {
                failures++;
            }
            catch (UnauthorizedAccessException)
            {
                failures++;
            }
        }

        private static bool IsLink(DirectoryInfo directory)
        {
            // A directory that does not exist is not a link. The caller then treats it as an
            // ordinary directory, and its listing or deletion fails and is counted.
            return directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0;
        }

        private static string Describe(string root)
        {
            return string.IsNullOrEmpty(root) ? "an empty path" : root;
        }
    }
}
