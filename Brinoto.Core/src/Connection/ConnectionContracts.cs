using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;

namespace Brinoto.Core.Connection
{
    /// <summary>Everything the connected invariant asks about, already decided.</summary>
    /// <remarks>
    /// The invariant is a pure function over these facts, and that is the point of the type: the
    /// verification report and the connection state must answer from the same answer, and the only
    /// way to guarantee that is for both to ask one question of inputs they both hold.
    /// </remarks>
    public sealed class ConnectionFacts
    {
        /// <summary>False when the profile that was asked for did not validate.</summary>
        public bool ProfileValidated { get; set; }

        /// <summary>The engine's state.</summary>
        public SubsystemState Engine { get; set; } = SubsystemState.Absent;

        /// <summary>The local proxy's state.</summary>
        public SubsystemState LocalProxy { get; set; } = SubsystemState.Absent;

        /// <summary>The tunnel interface's state.</summary>
        public SubsystemState Tunnel { get; set; } = SubsystemState.Absent;

        /// <summary>The compiled routes' state.</summary>
        public SubsystemState Routes { get; set; } = SubsystemState.Absent;

        /// <summary>The DNS path's state.</summary>
        public SubsystemState Dns { get; set; } = SubsystemState.Absent;

        /// <summary>False when convenient consumer routing would capture the server or local proxy route.</summary>
        public bool ServerBypassValid { get; set; }

        /// <summary>The IPv6 policy's decision.</summary>
        public Ipv6Outcome Ipv6 { get; set; } = Ipv6Outcome.NotPresent;

        /// <summary>The connectivity verification's state.</summary>
        public SubsystemState Verification { get; set; } = SubsystemState.Absent;

        /// <summary>Whether the transaction describing the changes actually committed.</summary>
        public bool TransactionCommitted { get; set; }

        /// <summary>Whether the operator approved network-supplied DNS.</summary>
        public bool NetworkDnsAccepted { get; set; }
    }

    /// <summary>The outcome of deciding whether a connection is genuinely Connected.</summary>
    public sealed class ConnectionVerdict
    {
        /// <summary>
        /// Degradations are kept unique by AddDegradation; unmet conditions are not deduplicated,
        /// so each failed requirement appears once per check that named it.
        /// </summary>
        private readonly List<DegradationReason> _degradations = new List<DegradationReason>();
        private readonly List<string> _unmet = new List<string>();

        /// <summary>
        /// Internal so that only ConnectedInvariant builds verdicts, which keeps the phase and
        /// failure code coming from one evaluation.
        /// </summary>
        internal ConnectionVerdict(ConnectionPhase phase, ErrorCode code)
        {
            Phase = phase;
            FailureCode = code;
        }

        /// <summary>The phase the facts justify.</summary>
        public ConnectionPhase Phase { get; internal set; }

        /// <summary>Why this is not Connected, <see cref="ErrorCode.None"/> when it is.</summary>
        public ErrorCode FailureCode { get; internal set; }

        /// <summary>Why a connection that is connected is degraded.</summary>
        public IList<DegradationReason> Degradations => new ReadOnlyCollection<DegradationReason>(_degradations);

        /// <summary>The conditions that were not met, named, because banners get screenshotted.</summary>
        public IList<string> UnmetConditions => new ReadOnlyCollection<string>(_unmet);

        /// <summary>
        /// A reason added twice is kept once, so the count that turns Connected into Degraded
        /// counts distinct reasons.
        /// </summary>
        internal void AddDegradation(DegradationReason reason)
        {
            if (!_degradations.Contains(reason))
            {
                _degradations.Add(reason);
            }
        }

        internal void AddUnmet(string condition)
        {
            _unmet.Add(condition);
        }
    }

    /// <summary>Decides connected and degraded from the same facts.</summary>
    /// <remarks>
    /// Unsatisfied post-conditions remain and are re-verified; they are never reported as success.
    /// Directly observed failures such as a lost tunnel or detected IPv6 leak take the fail-closed
    /// path. There is exactly one copy of this logic, so the verification report and the state can
    /// not disagree.
    /// </remarks>
    public static class ConnectedInvariant
    {
        /// <summary>Evaluates the facts.</summary>
        public static ConnectionVerdict Evaluate(ConnectionFacts facts)
        {
            if (facts == null)
            {
                throw new ArgumentNullException("facts");
            }

            // An IPv6 leak short-circuits everything else: the verdict is Failed with only "ipv6"
            // unmet, and no other requirement is checked or named.
            if (facts.Ipv6 == Network.Ipv6Outcome.Leaking)
            {
                ConnectionVerdict leaking = new ConnectionVerdict(
                    ConnectionPhase.Failed,
                    ErrorCode.Ipv6LeakRisk);
                leaking.AddUnmet("ipv6");
                return leaking;
            }

            // The verdict starts as Connected and is only ever moved down by Fail or by
            // degradations, never back up.
            ConnectionVerdict verdict = new ConnectionVerdict(ConnectionPhase.Connected, ErrorCode.None);

            // Every requirement is checked even after one fails, so UnmetConditions lists all of
            // them, while FailureCode keeps the first one in this order; reordering these lines
            // changes which code the user sees.
            Require(verdict, facts.ProfileValidated, "profile", ErrorCode.InvalidProfile);
            RequireHealthy(verdict, facts.Engine, "engine", ErrorCode.EngineLost);
            RequireHealthy(verdict, facts.LocalProxy, "localProxy", ErrorCode.LocalProxyNotReady);
            RequireHealthy(verdict, facts.Tunnel, "tunnel", ErrorCode.TunnelLost);
            RequireHealthy(verdict, facts.Routes, "routes", ErrorCode.RouteVerificationFailed);
            Require(verdict, facts.ServerBypassValid, "serverBypass", ErrorCode.ServerRouteLoop);
            Require(verdict, facts.TransactionCommitted, "transaction", ErrorCode.TransactionRecoveryRequired);
            RequireHealthy(verdict, facts.Verification, "verification", ErrorCode.ConnectivityVerificationFailed);

            RequireHealthy(verdict, facts.Dns, "dns", ErrorCode.DnsVerificationFailed);

            // Any unmet condition returns Failed before degradations are looked at, so a failed
            // verdict never carries degradation reasons.
            if (verdict.UnmetConditions.Count > 0)
            {
                return verdict;
            }

            if (facts.NetworkDnsAccepted)
            {
                verdict.AddDegradation(DegradationReason.NetworkDnsAllowed);
            }

            if (facts.Ipv6 == Ipv6Outcome.Contained)
            {
                verdict.AddDegradation(DegradationReason.Ipv6Contained);
            }

            if (facts.Dns == SubsystemState.Impaired)
            {
                verdict.AddDegradation(DegradationReason.DnsFallback);
            }

            // Impaired routes or tunnel were let through by RequireHealthy above; they surface
            // here as a single degradation reason.
            if (facts.Routes == SubsystemState.Impaired || facts.Tunnel == SubsystemState.Impaired)
            {
                verdict.AddDegradation(DegradationReason.ExternalModification);
            }

            if (facts.Verification == SubsystemState.Impaired)
            {
                verdict.AddDegradation(DegradationReason.PartialVerification);
            }

            // Degraded replaces Connected only when at least one reason was recorded; FailureCode
            // is then ConnectionDegraded, not None.
            if (verdict.Degradations.Count > 0)
            {
                verdict.Phase = ConnectionPhase.Degraded;
                verdict.FailureCode = ErrorCode.ConnectionDegraded;
            }

            return verdict;
        }

        /// <summary>Whether the facts identify a condition that can compromise privacy.</summary>
        public static bool IsSecurityCritical(ConnectionFacts facts)
        {
            // A null set of facts is not treated as a security condition here, unlike Evaluate,
            // which throws.
            if (facts == null)
            {
                return false;
            }

            if (facts.Ipv6 == Ipv6Outcome.Leaking)
            {
                return true;
            }

            if (!facts.ServerBypassValid)
            {
                return true;
            }

            // Unknown counts as broken alongside Failed, so a subsystem whose state could not be
            // read is treated as compromising privacy; Absent and Impaired are not.
            return IsBroken(facts.Engine) || IsBroken(facts.Tunnel) || IsBroken(facts.Routes);
        }

        private static bool IsBroken(SubsystemState state)
        {
            return state == SubsystemState.Failed || state == SubsystemState.Unknown;
        }

        private static void Require(ConnectionVerdict verdict, bool condition, string name, ErrorCode code)
        {
            if (!condition)
            {
                Fail(verdict, name, code);
            }
        }

        private static void RequireHealthy(ConnectionVerdict verdict, SubsystemState state, string name, ErrorCode code)
        {
            // Impaired satisfies the requirement; it is turned into a degradation later in
            // Evaluate rather than a failure.
            if (state == SubsystemState.Healthy || state == SubsystemState.Impaired)
            {
                return;
            }

            Fail(verdict, name, code);
        }

        private static void Fail(ConnectionVerdict verdict, string name, ErrorCode code)
        {
            verdict.AddUnmet(name);
            verdict.Phase = ConnectionPhase.Failed;
            // Only the first failure sets the code; later failures add their names to the unmet
            // list without overwriting it.
            if (verdict.FailureCode == ErrorCode.None)
            {
                verdict.FailureCode = code;
            }
        }
    }

    /// <summary>An attempt to reach a connected state, with everything needed to act on it safely.</summary>
    public sealed class ConnectionAttempt
    {
        /// <summary>
        /// Shared by every attempt in the process, so generations are unique and increasing across
        /// all instances.
        /// </summary>
        private static long _lastGeneration;
        private int _superseded;

        /// <summary>Creates an attempt with the next generation.</summary>
        public ConnectionAttempt(string profileId, AttemptTrigger trigger)
        {
            if (string.IsNullOrEmpty(profileId))
            {
                throw new ArgumentException("An attempt needs a profile.", "profileId");
            }

            // Interlocked makes two attempts created at once on different threads receive
            // different generations, for example 41 and 42, never both 42.
            Generation = Interlocked.Increment(ref _lastGeneration);
            ProfileId = profileId;
            Trigger = trigger;
            // For example generation 42 gives "A000042-" followed by the first 8 hex digits of a
            // new GUID; the generation orders attempts, the GUID suffix keeps ids from different
            // process runs apart.
            Id = "A" + Generation.ToString("D6", CultureInfo.InvariantCulture)
                 + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>A stable identifier for logs and diagnostics.</summary>
        public string Id { get; private set; }

        /// <summary>The fencing value. Larger supersedes smaller.</summary>
        public long Generation { get; private set; }

        /// <summary>The profile this attempt is carrying out.</summary>
        public string ProfileId { get; private set; }

        /// <summary>Why the attempt was started.</summary>
        public AttemptTrigger Trigger { get; private set; }

        /// <summary>Which automatic retry this is, zero for the first.</summary>
        public int ReconnectOrdinal { get; set; }

        /// <summary>True once a newer attempt has claimed the state, whether or not this one knows it.</summary>
        public bool IsSuperseded => Volatile.Read(ref _superseded) != 0;

        /// <summary>Marks the attempt as stale. Safe to call any number of times.</summary>
        public void Supersede()
        {
            // Volatile write pairs with the volatile read in IsSuperseded so a worker on another
            // thread sees the flag without taking the fence's lock; the flag only ever goes from 0
            // to 1.
            Volatile.Write(ref _superseded, 1);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return Id;
        }
    }

    /// <summary>Decides which attempt, if any, may act on the shared state.</summary>
    /// <remarks>
    /// Every gateway into the connection manager asks the same question before it touches anything:
    /// <c>is this attempt still the one</c>.
    ///
    /// The fence is thread-safe because the things that decide staleness - the request the user made
    /// and the wall the watchdog raised - do not run on the worker that owns the attempt.
    /// </remarks>
    public sealed class AttemptFence
    {
        private readonly object _gate = new object();
        private ConnectionAttempt _current;

        /// <summary>The attempt currently allowed to change the state.</summary>
        public ConnectionAttempt Current
        {
            get
            {
                lock (_gate)
                {
                    return _current;
                }
            }
        }

        /// <summary>Records a new attempt and supersedes whatever held the fence.</summary>
        /// <remarks>Returns the attempt it displaced, so the caller can wait for it to stop.</remarks>
        public ConnectionAttempt Begin(ConnectionAttempt attempt)
        {
            if (attempt == null)
            {
                throw new ArgumentNullException("attempt");
            }

            lock (_gate)
            {
                ConnectionAttempt displaced = _current;
                // An older or equal-generation attempt is not superseded, but it still replaces
                // the current one below; the displaced attempt is returned either way.
                if (displaced != null && displaced.Generation < attempt.Generation)
                {
                    displaced.Supersede();
                }

                _current = attempt;
                return displaced;
            }
        }

        /// <summary>Ends an attempt. Only the one that still holds the fence clears it.</summary>
        public void End(ConnectionAttempt attempt)
        {
            if (attempt == null)
            {
                return;
            }

            lock (_gate)
            {
                // Compared by generation, so a stale attempt ending late cannot clear the fence a
                // newer attempt now holds.
                if (_current != null && _current.Generation == attempt.Generation)
                {
                    _current.Supersede();
                    _current = null;
                }
            }
        }

        /// <summary>True if the attempt still holds the fence and nothing has overtaken it.</summary>
        public bool IsCurrent(ConnectionAttempt attempt)
        {
            if (attempt == null)
            {
                return false;
            }

            lock (_gate)
            {
                // Both checks are needed: an attempt can hold the fence yet have been superseded
                // through its own Supersede call, and then it is no longer current.
                return _current != null
                       && _current.Generation == attempt.Generation
                       && !attempt.IsSuperseded;
            }
        }

        /// <summary>Clears the fence outright, superseding whatever was in it.</summary>
        public void Clear()
        {
            lock (_gate)
            {
                if (_current != null)
                {
                    _current.Supersede();
                    _current = null;
                }
            }
        }
    }
}
