/*
 * Holds the legal transitions of a network transaction as a table from each state to the states it
 * may move to next. IsLegal and EnsureLegal answer from that table. IsTerminal and
 * RequiresRecovery classify a single state without consulting the table. The journal projection
 * calls IsLegal and records a fault instead of throwing. EnsureLegal throws
 * InvalidTransactionTransitionException for callers that must stop on a forbidden move. No state
 * is shared beyond the read-only table, which is built once when the type initializes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Brinoto.Core.Network
{
    /// <summary>
    /// The legal transitions of a network transaction. Every state that matters after a crash is
    /// named here, because a transaction that stops in any of them has to be completed or
    /// reverted rather than simply reopened by the next start.
    ///
    /// The single behaviour to note is the failure path. A failed transaction is not terminal;
    /// it may still move to rolling back or recovery-required, so that a step which has already
    /// changed something is reverted along with it.
    /// </summary>
    public static class TransactionStateMachine
    {
        /// <summary>
        /// Each key's array is its complete set of successors, and a move not listed is forbidden.
        /// The four states mapped to empty arrays (Committed, RolledBack, Recovered, Abandoned) are
        /// the same four that IsTerminal names. A state with no key, such as Unknown, has no legal
        /// successor at all. A new state must be added here, or IsLegal rejects every move out of
        /// it and AllStates omits it.
        /// </summary>
        private static readonly Dictionary<TransactionState, TransactionState[]> Allowed =
            new Dictionary<TransactionState, TransactionState[]>
            {
                {
                    TransactionState.Created, new[]
                    {
                        TransactionState.Prepared, TransactionState.Failed,
                        TransactionState.Abandoned, TransactionState.RecoveryRequired
                    }
                },
                {
                    TransactionState.Prepared, new[]
                    {
                        TransactionState.Applying, TransactionState.Failed,
                        TransactionState.Abandoned, TransactionState.RecoveryRequired
                    }
                },
                {
                    TransactionState.Applying, new[]
                    {
                        TransactionState.Applied, TransactionState.RollingBack,
                        TransactionState.Failed, TransactionState.RecoveryRequired
                    }
                },
                {
                    TransactionState.Applied, new[]
                    {
                        TransactionState.Verifying, TransactionState.RollingBack,
                        TransactionState.Failed, TransactionState.RecoveryRequired
                    }
                },
                {
                    TransactionState.Verifying, new[]
                    {
                        TransactionState.Committed, TransactionState.RollingBack,
                        TransactionState.Failed, TransactionState.RecoveryRequired
                    }
                },
                { TransactionState.Committed, new TransactionState[0] },
                {
                    TransactionState.RollingBack, new[]
                    {
                        TransactionState.RolledBack, TransactionState.Failed,
                        TransactionState.RecoveryRequired
                    }
                },
                { TransactionState.RolledBack, new TransactionState[0] },
                {
                    TransactionState.RecoveryRequired, new[]
                    {
                        TransactionState.Recovering, TransactionState.Abandoned
                    }
                },
                {
                    TransactionState.Recovering, new[]
                    {
                        TransactionState.Recovered, TransactionState.RecoveryRequired,
                        TransactionState.Failed
                    }
                },
                { TransactionState.Recovered, new TransactionState[0] },
                {
                    TransactionState.Failed, new[]
                    {
                        TransactionState.RollingBack, TransactionState.RecoveryRequired,
                        TransactionState.Abandoned
                    }
                },
                { TransactionState.Abandoned, new TransactionState[0] }
            };

        public static bool IsTerminal(TransactionState state)
        {
            // This list is written out separately from the table and must be kept in step with the
            // empty arrays there by hand. Failed is deliberately absent, because it still has
            // successors.
            return state == TransactionState.Committed ||
                   state == TransactionState.RolledBack ||
                   state == TransactionState.Recovered ||
                   state == TransactionState.Abandoned;
        }

        /// <summary>
        /// True where the transaction stopped while something may have been changed. Start-up
        /// must keep such a transaction and decide about it; a transaction that stopped before
        /// anything was changed needs no decision at all.
        /// </summary>
        public static bool RequiresRecovery(TransactionState state)
        {
            // Created and Prepared return false, because nothing has been applied before Applying.
            // For example, a transaction that stopped at Prepared needs no decision, while one
            // that stopped at Applied does. Terminal states also return false.
            switch (state)
            {
                case TransactionState.Applying:
                case TransactionState.Applied:
                case TransactionState.Verifying:
                case TransactionState.RollingBack:
                case TransactionState.RecoveryRequired:
                case TransactionState.Recovering:
                case TransactionState.Failed:
                    return true;
                default:
                    return false;
            }
        }

        public static IList<TransactionState> LegalNext(TransactionState state)
        {
            TransactionState[] next;
            // An unmapped state yields a fresh empty list instead of null, so callers can
            // enumerate the result without checking.
            if (!Allowed.TryGetValue(state, out next))
            {
                return new List<TransactionState>();
            }
            // The result is copied into a new list, so a caller that edits it cannot alter the
            // shared table arrays.
            return new List<TransactionState>(next);
        }

        public static bool IsLegal(TransactionState from, TransactionState to)
        {
            TransactionState[] next;
            // A source state with no key is never legal. This is why the projection handles
            // Unknown before calling here: Unknown has no entry, so it would otherwise reject even
            // the move to Created.
            if (!Allowed.TryGetValue(from, out next))
            {
                return false;
            }

            // This is a linear scan, which is cheap because no state lists more than four
            // successors.
            for (int index = 0; index < next.Length; index++)
            {
                if (next[index] == to)
                {
                    return true;
                }
            }
            return false;
        }

        public static void EnsureLegal(TransactionState from, TransactionState to)
        {
            // This is the throwing form of IsLegal, and it adds no rules of its own.
            if (!IsLegal(from, to))
            {
                throw new InvalidTransactionTransitionException(from, to);
            }
        }

        public static IList<TransactionState> AllStates()
        {
            // Sorting uses the enum's underlying numeric order. Only states that are keys in the
            // table appear, so Unknown is not listed.
            var result = new List<TransactionState>(Allowed.Keys);
            result.Sort();
            return result;
        }
    }

    [Serializable]
    public class InvalidTransactionTransitionException : Exception
    {
        public InvalidTransactionTransitionException() { }
        public InvalidTransactionTransitionException(string message) : base(message) { }
        public InvalidTransactionTransitionException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Only this constructor records From and To. The other constructors leave both at the
        /// enum's default value.
        /// </summary>
        public InvalidTransactionTransitionException(TransactionState from, TransactionState to)
            : base(string.Format(
                CultureInfo.InvariantCulture,
                "A network transaction may not move from {0} to {1}.",
                from,
                to))
        {
            From = from;
            To = to;
        }

        protected InvalidTransactionTransitionException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }

        public TransactionState From { get; private set; }
        public TransactionState To { get; private set; }
    }
}
