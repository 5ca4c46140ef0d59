using System;
using Brinoto.Core.Errors;

namespace Brinoto.Platform.Journal
{
    /// <summary>
    /// The network state journal could not be opened, read or written. It carries the
    /// catalogue code the caller reports, because a journal that cannot be trusted stops every
    /// network change.
    /// </summary>
    [Serializable]
    public class JournalException : Exception
    {
        public JournalException(ErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }

        public JournalException(ErrorCode code, string message, Exception innerException)
            : base(message, innerException)
        {
            Code = code;
        }

        public ErrorCode Code { get; private set; }
    }
}
