using System;
using System.Threading;

namespace Brinoto.App.Infrastructure
{
    /// <summary>
    /// One interface per sign-in session. The first copy holds a named mutex and waits on a named
    /// event; a later copy sets the event so the first one shows its window, then leaves.
    /// </summary>
    public sealed class SingleInstance : IDisposable
    {
        private readonly Mutex _mutex;
        private readonly EventWaitHandle _activate;
        private RegisteredWaitHandle _registration;
        private bool _disposed;

        public SingleInstance(string mutexName, string eventName)
        {
            if (string.IsNullOrEmpty(mutexName)) { throw new ArgumentNullException("mutexName"); }
            if (string.IsNullOrEmpty(eventName)) { throw new ArgumentNullException("eventName"); }

            bool created;
            _mutex = new Mutex(true, mutexName, out created);
            IsFirst = created;
            _activate = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
        }

        /// <summary>True when this process owns the mutex, so it is the copy that stays.</summary>
        public bool IsFirst { get; private set; }

        /// <summary>Raised on a thread-pool thread each time another copy asks for the window.</summary>
        public event EventHandler ActivationRequested;

        /// <summary>Asks the copy that is already running to show itself.</summary>
        public void SignalFirst()
        {
            _activate.Set();
        }

        /// <summary>Starts waiting for activation requests. Calling it again changes nothing.</summary>
        public void Listen()
        {
            if (_disposed || _registration != null)
            {
                return;
            }
            _registration = ThreadPool.RegisterWaitForSingleObject(
                _activate, OnSignalled, null, Timeout.Infinite, false);
        }

        private void OnSignalled(object state, bool timedOut)
        {
            EventHandler handler = ActivationRequested;
            if (handler != null && !_disposed)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (_registration != null)
            {
                _registration.Unregister(null);
                _registration = null;
            }
            if (IsFirst)
            {
                _mutex.ReleaseMutex();
            }
            _mutex.Dispose();
            _activate.Dispose();
        }
    }
}
