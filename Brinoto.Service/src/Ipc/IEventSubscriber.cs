using System.Collections.Generic;

namespace Brinoto.Service.Ipc
{
    /// <summary>Keeps the set of event topics a connection listens to.</summary>
    public interface IEventSubscriber
    {
        /// <summary>The topics currently subscribed to.</summary>
        IList<string> Topics { get; }

        /// <summary>Adds a topic.</summary>
        void Subscribe(string topic);

        /// <summary>Removes a topic.</summary>
        void Unsubscribe(string topic);
    }
}
