using System.Collections.Generic;
using Brinoto.Core.Network;

namespace Brinoto.Platform.Journal
{
    /// <summary>
    /// Every record in the journal, headers included, in the order they were written.
    /// </summary>
    public sealed class JournalReadResult
    {
        public JournalReadResult(IList<JournalRecord> records)
        {
            Records = records ?? new List<JournalRecord>();
        }

        public IList<JournalRecord> Records { get; private set; }
    }
}
