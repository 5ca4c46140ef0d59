using System.Collections.Generic;
using Brinoto.Core.Errors;

namespace Brinoto.Service.Network
{
    /// <summary>
    /// What startup recovery found and what it did about it.
    /// </summary>
    public sealed class RecoveryReport
    {
        private readonly List<string> _faults = new List<string>();

        /// <summary>
        /// When this is false, FailureCode and Detail say why. It should gate MarkRecoveryComplete.
        /// </summary>
        public bool SafeToProceed { get; set; }

        /// <summary>Why it is not. Success when safe.</summary>
        public ErrorCode FailureCode { get; set; }

        /// <summary>What was wrong with the journal, in one sentence.</summary>
        public string Detail { get; set; } = string.Empty;

        public int TransactionsExamined { get; set; }
        public int TransactionsRecovered { get; set; }
        public int StepsRestored { get; set; }
        public int Conflicts { get; set; }
        /// <summary>
        /// Any unresolved step means the host state is unproven.
        /// </summary>
        public int Unresolved { get; set; }

        public bool JournalRepaired { get; set; }
        /// <summary>
        /// JournalDamaged and JournalRepaired are independent, so a journal can be repaired yet
        /// still flagged as damaged.
        /// </summary>
        public bool JournalDamaged { get; set; }
        public string JournalRepairDetail { get; set; } = string.Empty;
        public int RecordsCompacted { get; set; }

        /// <summary>Codes identifying what was left needing attention.</summary>
        public IList<string> Faults
        {
            get { return _faults; }
        }
    }
}
