using System.Collections.Generic;
using Brinoto.Core.Network;

namespace Brinoto.Platform.Journal
{
    /// <summary>
    /// The durable, append-only record of network changes. A record is on disk when Append
    /// returns. Every member throws <see cref="JournalException"/> when the journal cannot be
    /// used.
    /// </summary>
    public interface IJournalStore
    {
        /// <summary>The journal file; the transaction lock lives beside it.</summary>
        string FilePath { get; }

        long LengthBytes { get; }

        /// <summary>Gives the record the next sequence number and the current generation, then writes it through to disk.</summary>
        void Append(JournalRecord record);

        JournalReadResult Read();

        /// <summary>
        /// Replaces the journal in one step with a new header followed by the retained records,
        /// and starts the next generation.
        /// </summary>
        void Compact(IList<JournalRecord> retained);
    }
}
