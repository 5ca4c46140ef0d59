namespace Brinoto.Service.Ipc
{
    /// <summary>A connection that events can be delivered to.</summary>
    public interface IEventTarget
    {
        /// <summary>The connection's id.</summary>
        string ConnectionId { get; }

        /// <summary>Whether the connection listens to this topic.</summary>
        bool IsSubscribedTo(string topic);

        /// <summary>Queues one event for delivery.</summary>
        void Enqueue(string topic, string payloadJson);
    }
}
