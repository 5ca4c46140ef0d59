/*
 * Holds the connection lifecycle as one fixed table of legal successors per phase, plus predicates
 * that group phases by what they imply. IsLegal answers from that table and also accepts staying
 * in the same phase; EnsureLegal wraps it and throws an exception carrying both phases, while Next
 * hands out a copy of a phase's successors. The only state is the private static table, built once
 * at type initialisation and never written afterwards, so these calls need no order and share
 * nothing mutable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Serialization;

namespace Brinoto.Core.Connection
{
    /// <summary>
    /// The connection lifecycle: which phases may follow which, and what each phase implies.
    /// </summary>
    public static class ConnectionPhases
    {
        /// <summary>
        /// Each of the seventeen phases has an entry. The build-up runs Preparing, Preflighting,
        /// StartingEngine, WaitingForEngine, PreparingNetwork, StartingTunnel, ConfiguringRoutes,
        /// then Verifying, with ConfiguringRoutes allowed to skip ConfiguringDns. Disconnecting is
        /// a successor of every phase but itself, and Failed of every phase except Disconnected and
        /// Failed, so an idle connection cannot go straight to Failed.
        /// </summary>
        private static readonly Dictionary<ConnectionPhase, ConnectionPhase[]> Allowed =
            new Dictionary<ConnectionPhase, ConnectionPhase[]>
            {
                { ConnectionPhase.Disconnected, new[] { ConnectionPhase.Preparing, ConnectionPhase.Disconnecting, ConnectionPhase.Recovering } },
                { ConnectionPhase.Preparing, new[] { ConnectionPhase.Preflighting, ConnectionPhase.Disconnecting, ConnectionPhase.Failed } },
                { ConnectionPhase.Preflighting, new[] { ConnectionPhase.StartingEngine, ConnectionPhase.Disconnecting, ConnectionPhase.Failed } },
                { ConnectionPhase.StartingEngine, new[] { ConnectionPhase.WaitingForEngine, ConnectionPhase.Disconnecting, ConnectionPhase.Failed } },
                { ConnectionPhase.WaitingForEngine, new[] { ConnectionPhase.PreparingNetwork, ConnectionPhase.Disconnecting, ConnectionPhase.Failed } },
                { ConnectionPhase.PreparingNetwork, new[] { ConnectionPhase.StartingTunnel, ConnectionPhase.Disconnecting, ConnectionPhase.Failed } },
                { ConnectionPhase.StartingTunnel, new[] { ConnectionPhase.ConfiguringRoutes, ConnectionPhase.Disconnecting, ConnectionPhase.Failed } },
                { ConnectionPhase.ConfiguringRoutes, new[] { ConnectionPhase.ConfiguringDns, ConnectionPhase.Verifying, ConnectionPhase.Disconnecting, ConnectionPhase.Failed } },
                { ConnectionPhase.ConfiguringDns, new[] { ConnectionPhase.Verifying, ConnectionPhase.Disconnecting, ConnectionPhase.Failed } },
                { ConnectionPhase.Verifying, new[] { ConnectionPhase.Connected, ConnectionPhase.Degraded, ConnectionPhase.Disconnecting, ConnectionPhase.Failed } },
                { ConnectionPhase.Connected, new[] { ConnectionPhase.Degraded, ConnectionPhase.Reconnecting, ConnectionPhase.Disconnecting, ConnectionPhase.Recovering, ConnectionPhase.Failed } },
                { ConnectionPhase.Degraded, new[] { ConnectionPhase.Connected, ConnectionPhase.Reconnecting, ConnectionPhase.Disconnecting, ConnectionPhase.Recovering, ConnectionPhase.Failed } },
                { ConnectionPhase.Reconnecting, new[] { ConnectionPhase.Preparing, ConnectionPhase.Recovering, ConnectionPhase.Disconnecting, ConnectionPhase.Failed } },
                { ConnectionPhase.Disconnecting, new[] { ConnectionPhase.Disconnected, ConnectionPhase.Recovering, ConnectionPhase.RecoveryRequired, ConnectionPhase.Failed } },
                { ConnectionPhase.Recovering, new[] { ConnectionPhase.Disconnected, ConnectionPhase.Disconnecting, ConnectionPhase.RecoveryRequired, ConnectionPhase.Failed } },
                { ConnectionPhase.RecoveryRequired, new[] { ConnectionPhase.Preparing, ConnectionPhase.Disconnecting, ConnectionPhase.Recovering, ConnectionPhase.Disconnected, ConnectionPhase.Failed } },
                { ConnectionPhase.Failed, new[] { ConnectionPhase.Preparing, ConnectionPhase.Disconnecting, ConnectionPhase.Disconnected, ConnectionPhase.Reconnecting, ConnectionPhase.Recovering } }
            };

        /// <summary>Every phase, in declaration order.</summary>
        public static IList<ConnectionPhase> All => (ConnectionPhase[])Enum.GetValues(typeof(ConnectionPhase));

        /// <summary>True for the two phases the user can actually use.</summary>
        public static bool IsUsable(ConnectionPhase phase)
        {
            // Degraded counts as usable; ConnectedInvariant only picks Degraded after every
            // requirement has passed, so both phases mean the connection works.
            return phase == ConnectionPhase.Connected || phase == ConnectionPhase.Degraded;
        }

        /// <summary>True while a worker owns the connection up to final state.</summary>
        public static bool IsInFlight(ConnectionPhase phase)
        {
            // Only the build-up from Preparing to Verifying counts as in flight; Reconnecting,
            // Disconnecting and Recovering fall to the default and return false.
            switch (phase)
            {
                case ConnectionPhase.Preparing:
                case ConnectionPhase.Preflighting:
                case ConnectionPhase.StartingEngine:
                case ConnectionPhase.WaitingForEngine:
                case ConnectionPhase.PreparingNetwork:
                case ConnectionPhase.StartingTunnel:
                case ConnectionPhase.ConfiguringRoutes:
                case ConnectionPhase.ConfiguringDns:
                case ConnectionPhase.Verifying:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>True for phases where tunnel, route or DNS state may be held.</summary>
        public static bool MayOwnNetworkState(ConnectionPhase phase)
        {
            // Phases before StartingTunnel return false, as do Disconnected and Failed.
            // RecoveryRequired stays true, since in that phase something was not proved restored.
            switch (phase)
            {
                case ConnectionPhase.StartingTunnel:
                case ConnectionPhase.ConfiguringRoutes:
                case ConnectionPhase.ConfiguringDns:
                case ConnectionPhase.Verifying:
                case ConnectionPhase.Connected:
                case ConnectionPhase.Degraded:
                case ConnectionPhase.Reconnecting:
                case ConnectionPhase.Disconnecting:
                case ConnectionPhase.Recovering:
                case ConnectionPhase.RecoveryRequired:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>True where starting a new user-authored connection is safe.</summary>
        public static bool AllowsManualRepair(ConnectionPhase phase)
        {
            // Each of these three lists Preparing among its legal successors, so a new connection
            // can begin from any of them.
            return phase == ConnectionPhase.Disconnected
                   || phase == ConnectionPhase.RecoveryRequired
                   || phase == ConnectionPhase.Failed;
        }

        /// <summary>Returns every legal successor for a phase.</summary>
        public static IList<ConnectionPhase> Next(ConnectionPhase phase)
        {
            // Every defined phase has an entry, so the empty-list branch is reached only by a
            // value cast from an integer the enum does not define.
            ConnectionPhase[] targets;
            if (!Allowed.TryGetValue(phase, out targets))
            {
                return new List<ConnectionPhase>();
            }

            // A new list is returned, so a caller that edits the result cannot change the shared
            // table.
            return new List<ConnectionPhase>(targets);
        }

        /// <summary>True if <paramref name="to"/> follows <paramref name="from"/>.</summary>
        public static bool IsLegal(ConnectionPhase from, ConnectionPhase to)
        {
            // No entry lists its own phase, so this check alone makes a repeated phase legal; for
            // example IsLegal(Verifying, Verifying) is true while IsLegal(Verifying, Preparing) is
            // false.
            if (from == to)
            {
                return true;
            }

            ConnectionPhase[] targets;
            if (!Allowed.TryGetValue(from, out targets))
            {
                return false;
            }

            // A linear scan is enough because no phase has more than five successors.
            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i] == to)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Throws if <paramref name="to"/> does not follow <paramref name="from"/>.</summary>
        public static void EnsureLegal(ConnectionPhase from, ConnectionPhase to)
        {
            // Callers use this as the guard before a phase change; an illegal step throws instead
            // of returning a flag.
            if (!IsLegal(from, to))
            {
                throw new InvalidConnectionTransitionException(from, to);
            }
        }
    }

    /// <summary>A lifecycle step the state machine will not take.</summary>
    [SuppressMessage("Design", "CA1032:Implement standard exception constructors", Justification = "Carries both phases.")]
    [Serializable]
    public class InvalidConnectionTransitionException : Exception
    {
        /// <summary>Required by BCL serialisation.</summary>
        public InvalidConnectionTransitionException()
        {
        }

        /// <inheritdoc/>
        public InvalidConnectionTransitionException(string message)
            : base(message)
        {
        }

        /// <inheritdoc/>
        public InvalidConnectionTransitionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <inheritdoc/>
        public InvalidConnectionTransitionException(ConnectionPhase from, ConnectionPhase to)
            : base(string.Format(CultureInfo.InvariantCulture,
                                 "A connection cannot go from {0} to {1}.",
                                 from, to))
        {
            // Only this constructor sets From and To; the other constructors leave both at the
            // enum's default, its first member, Disconnected.
            From = from;
            To = to;
        }

        /// <inheritdoc/>
        protected InvalidConnectionTransitionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>The phase the connection was in.</summary>
        public ConnectionPhase From { get; private set; }

        /// <summary>The phase that was asked for.</summary>
        public ConnectionPhase To { get; private set; }
    }
}
