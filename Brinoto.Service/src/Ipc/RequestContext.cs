using System;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// What a handler is allowed to know about the connection it is answering.
    /// </summary>
    /// <remarks>
    /// Carrying the subscriber, not the connection, keeps the handlers testable
    /// without a pipe and stops a handler from writing frames or closing the
    /// connection it was handed. The identity is copied here because it is the
    /// same for every message and there is no reason to route through the live
    /// connection object to read it.
    /// </remarks>
    public sealed class RequestContext
    {
        public RequestContext(string connectionId, string clientIdentity, IEventSubscriber subscriber)
        {
            // An empty id is refused as well as null, because the id is what the dispatcher writes
            // to the log next to a failed handler.
            if (string.IsNullOrEmpty(connectionId)) throw new ArgumentException("A connection id is required.", "connectionId");
            if (subscriber == null) throw new ArgumentNullException("subscriber");
            ConnectionId = connectionId;
            // Substituting a fixed word means handlers never have to check the identity for null.
            ClientIdentity = clientIdentity ?? "unknown";
            Subscriber = subscriber;
        }

        public string ConnectionId { get; private set; }

        /// <summary>The client identity, or "unknown" when none was supplied.</summary>
        public string ClientIdentity { get; private set; }

        /// <summary>Lets a status handler register this connection as an event consumer.</summary>
        public IEventSubscriber Subscriber { get; private set; }
    }
}
