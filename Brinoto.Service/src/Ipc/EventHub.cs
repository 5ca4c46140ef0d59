using System;
using System.Collections.Generic;
using Brinoto.Contracts.Messages;

namespace Brinoto.Service.Ipc
{
    public sealed class EventHub
    {
        public int TargetCount
        {
            get { lock (_gate) { return _targets.Count; } }
        }

        public void Attach(IEventTarget target)
        {
            if (target == null) throw new ArgumentNullException("target");
            // Nothing prevents adding the same target twice; it would then receive each event
            // twice.
            lock (_gate) { _targets.Add(target); }
        }

        public void Detach(IEventTarget target)
        {
            if (target == null) return;
            lock (_gate) { _targets.Remove(target); }
        }

        /// <summary>
        /// Copies the registry under the lock and publishes outside it, so the lock is never held while a slow target is
        /// writing to its pipe.
        /// </summary>
        public void Publish(string topic, string payloadJson)
        {
            // Unknown topics and null payloads are dropped silently, never raised to the
            // publisher.
            if (!IpcMethods.IsKnownTopic(topic) || payloadJson == null) return;

            IEventTarget[] snapshot;
            lock (_gate)
            {
                // Returns early without copying when no one is attached.
                if (_targets.Count == 0) return;
                snapshot = _targets.ToArray();
            }

            for (int index = 0; index < snapshot.Length; index++)
            {
                try
                {
                    if (snapshot[index].IsSubscribedTo(topic)) snapshot[index].Enqueue(topic, payloadJson);
                }
                catch (Exception)
                {
                    // The target is already faulted or being removed; the others still receive the event.
                }
            }
        }

        private readonly List<IEventTarget> _targets = new List<IEventTarget>();
        private readonly object _gate = new object();
    }
}
