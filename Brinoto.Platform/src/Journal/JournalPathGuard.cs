using System;
using System.IO;

namespace Brinoto.Platform.Journal
{
    /// <summary>
    /// Places a file name inside a state directory, refusing any name that would reach
    /// somewhere else: a rooted path, a separator, a drive or stream colon, "." or "..".
    /// </summary>
    public static class JournalPathGuard
    {
        /// <summary>
        /// The full path of the file directly inside the root. Throws
        /// <see cref="JournalPathException"/> for a name that is not a plain file name.
        /// </summary>
        public static string Resolve(string root, string fileName)
        {
            if (string.IsNullOrEmpty(root))
            {
                throw new JournalPathException("No state directory was given.");
            }

            if (string.IsNullOrEmpty(fileName))
            {
                throw new JournalPathException("No file name was given.");
            }

            // Both separators and the colon are refused on every platform, so a name accepted
            // here is a plain name on Windows too.
            if (fileName == "." || fileName == ".."
                || fileName.IndexOfAny(new char[] { '\\', '/', ':' }) >= 0
                || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || Path.IsPathRooted(fileName))
            {
                throw new JournalPathException("The file name '" + fileName + "' is not a plain file name.");
            }

            string fullRoot;
            string fullPath;
            try
            {
                fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                fullPath = Path.GetFullPath(Path.Combine(fullRoot, fileName));
            }
            catch (ArgumentException exception)
            {
                throw new JournalPathException("The path could not be formed: " + exception.Message, exception);
            }
            catch (NotSupportedException exception)
            {
                throw new JournalPathException("The path could not be formed: " + exception.Message, exception);
            }
            catch (PathTooLongException exception)
            {
                throw new JournalPathException("The path could not be formed: " + exception.Message, exception);
            }

            // Windows normalises names ending in dots or spaces away, so the result is checked
            // again: it must still be a file directly in the root.
            string parent = Path.GetDirectoryName(fullPath);
            if (parent == null || !string.Equals(parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    fullRoot, StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(fullPath).Length == 0)
            {
                throw new JournalPathException("The file name '" + fileName + "' does not stay inside the state directory.");
            }

            return fullPath;
        }
    }
}
