using System;

namespace Brinoto.Platform.Journal
{
    /// <summary>
    /// A file name refused by <see cref="JournalPathGuard"/>: it would not land directly
    /// inside the directory it was meant for.
    /// </summary>
    [Serializable]
    public class JournalPathException : Exception
    {
        public JournalPathException(string message)
            : base(message)
        {
        }

        public JournalPathException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
