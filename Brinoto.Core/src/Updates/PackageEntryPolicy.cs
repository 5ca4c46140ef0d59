namespace Brinoto.Core.Updates
{
    /// <summary>
    /// Which entry names an update package may hold: relative file paths that stay inside the
    /// directory they are unpacked into.
    /// </summary>
    /// <remarks>
    /// Refused: empty names, directory entries, rooted or drive-qualified paths, any
    /// <c>.</c> or <c>..</c> segment, empty segments, characters Windows does not allow in a file
    /// name (the colon of an alternate data stream among them).
    /// </remarks>
    public static class PackageEntryPolicy
    {
        /// <param name="entryName">The entry name as the archive stores it.</param>
        /// <param name="reason">Why the entry is refused; empty when it is accepted.</param>
        public static bool IsAcceptable(string entryName, out string reason)
        {
            reason = string.Empty;

            if (string.IsNullOrEmpty(entryName))
            {
                reason = "an entry has no name";
                return false;
            }

            if (entryName[entryName.Length - 1] == '/' || entryName[entryName.Length - 1] == '\\')
            {
                reason = "a directory entry";
                return false;
            }

            if (entryName[0] == '/' || entryName[0] == '\\')
            {
                reason = "an absolute path";
                return false;
            }

            foreach (char character in entryName)
            {
                if (character < ' ' || "<>:\"|?*".IndexOf(character) >= 0)
                {
                    reason = "a character not allowed in a file name";
                    return false;
                }
            }

            foreach (string segment in entryName.Split('/', '\\'))
            {
                if (segment.Length == 0)
                {
                    reason = "an empty path segment";
                    return false;
                }

                if (segment == "." || segment == "..")
                {
                    reason = "a relative path segment";
                    return false;
                }
            }

            return true;
        }
    }
}
