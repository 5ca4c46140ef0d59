using System;
using System.Net.Sockets;
using Brinoto.Core.Network;

namespace Brinoto.Platform.Network
{
    public sealed class NetworkChangedEventArgs : EventArgs
    {
        public NetworkChangedEventArgs(NetworkChangeKind kind, int coalesced, bool available)
        {
            Kind = kind;
            Coalesced = coalesced;
            NetworkAvailable = available;
        }

        public NetworkChangeKind Kind { get; private set; }

        /// <summary>
        /// How many raw OS events the quiet window folded into this one. Always
        /// at least 1; greater than 1 means events were coalesced and no
        /// downstream work ran in between.
        /// </summary>
        public int Coalesced { get; private set; }

        /// <summary>
        /// Whether the framework reports a usable network at the moment of the
        /// event. An availability flip is often the only signal that a link has
        /// come back at all, so this is carried rather than left for a caller to
        /// re-derive.
        /// </summary>
        public bool NetworkAvailable { get; private set; }
    }

    public sealed class PowerEventArgs : EventArgs
    {
        public PowerEventArgs(PowerTransition transition)
        {
            Transition = transition;
        }

        public PowerTransition Transition { get; private set; }
    }

    /// <summary>
    /// A power watcher fed by a host service rather than by the framework.
    ///
    /// The service reports each transition through <see cref="Report"/>; this
    /// class is the seam it reports through — and the thing a test drives to
    /// prove the contract without sleeping a machine.
    /// </summary>
    public sealed class PushedPowerEventWatcher : IPowerEventWatcher, IDisposable
    {
        private bool _disposed;
        private readonly object _gate = new object();

        public event EventHandler<PowerEventArgs> PowerChanged;

        /// <summary>
        /// True only after a Suspending report. Any other transition clears it.
        /// </summary>
        public bool Suspended { get; private set; }

        /// <summary>Present the report a transition service raised. A throwing subscriber cannot stop it.</summary>
        public void Report(PowerTransition transition)
        {
            EventHandler<PowerEventArgs> handler;
            lock (_gate)
            {
                if (_disposed) return;
                // Set before subscribers run, so a handler reading Suspended already sees this
                // transition.
                Suspended = transition == PowerTransition.Suspending;
                handler = PowerChanged;
            }

            if (handler == null) return;

            var args = new PowerEventArgs(transition);
            foreach (EventHandler<PowerEventArgs> single in handler.GetInvocationList())
            {
                try
                {
                    single(this, args);
                }
                catch (Exception)
                {
                    // Nothing to recover on a service callback thread.
                }
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _disposed = true;
                // Dropping subscribers here means no handler is kept alive by a disposed watcher.
                // Later reports are ignored.
                PowerChanged = null;
            }
        }
    }
}
