using System;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Tells its subscribers that host connectivity changed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The debounce-and-coalesce contract: raw change notifications are never passed on one by
    /// one. Each raw notification restarts a quiet window, and exactly one
    /// <see cref="Changed"/> is raised once no notification has arrived for that window. The
    /// event carries how many raw notifications it folded in
    /// (<see cref="NetworkChangedEventArgs.Coalesced"/>, at least 1), the kind that best
    /// describes the burst (an availability change outranks an address change), and whether a
    /// network is available at the moment it is raised.
    /// </para>
    /// <para>
    /// Nothing is raised before <see cref="Start"/> or after <see cref="Stop"/>. A subscriber that
    /// throws does not stop the event from reaching the others.
    /// </para>
    /// </remarks>
    public interface INetworkChangeWatcher
    {
        event EventHandler<NetworkChangedEventArgs> Changed;

        /// <summary>Whether a network is usable right now; read directly, never debounced.</summary>
        bool IsNetworkAvailable { get; }

        /// <summary>Begins listening. Calling it again while started does nothing.</summary>
        void Start();

        /// <summary>Stops listening and drops any burst still settling.</summary>
        void Stop();

        /// <summary>
        /// Asks for a <see cref="NetworkChangeKind.Requested"/> event through the same quiet
        /// window as a raw notification, so it coalesces with one already settling.
        /// </summary>
        void RequestReevaluation();
    }
}
