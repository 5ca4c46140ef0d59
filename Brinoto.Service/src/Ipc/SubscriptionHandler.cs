using System;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Errors;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Subscribes or unsubscribes the asking connection to one of the contract's event
    /// topics.
    ///
    /// <para>The two registrations share this one handler rather than each having one,
    /// because the whole job is "change this connection's subscription set". Unknown
    /// topics are rejected rather than stored: a typo like <c>service.stats.changd</c>
    /// would otherwise sit unmatched forever and the client would wait for events that
    /// can never come. Any topic the contract defines is accepted, so a client does not
    /// have to know which topics are live.</para>
    /// </summary>
    public sealed class SubscriptionHandler : IRequestHandler
    {
        private readonly bool _subscribe;

        public SubscriptionHandler(bool subscribe)
        {
            _subscribe = subscribe;
        }

        public string Method
        {
            get { return _subscribe ? "events.subscribe" : "events.unsubscribe"; }
        }

        public bool IsExpensive
        {
            get { return false; }
        }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            var request = IpcJson.TryDeserialize<SubscriptionRequest>(payloadJson);
            // A payload that does not decode, or one with no topic list, is refused before any
            // subscription changes.
            if (request == null || request.Topics == null)
            {
                return RequestResult.Failure(
                    ErrorCode.InvalidRequest, "The subscription payload did not decode.");
            }
            // At most 16 topics per request; 17 is refused whole, and nothing is applied.
            if (request.Topics.Count > IpcLimits.MaximumTopicsPerRequest)
            {
                return RequestResult.Failure(
                    ErrorCode.MalformedPayload, "Too many topics in one request.");
            }
            // Every topic is validated before any is applied, so a request with one unknown topic
            // changes nothing rather than half of the set.
            foreach (var topic in request.Topics)
            {
                if (!IpcMethods.IsKnownTopic(topic))
                {
                    return RequestResult.Failure(
                        ErrorCode.MalformedPayload,
                        "The contract does not define one of the topics.");
                }
            }

            foreach (var topic in request.Topics)
            {
                if (_subscribe)
                {
                    // Subscribing twice to one topic is harmless because the connection keeps its
                    // topics in a set.
                    context.Subscriber.Subscribe(topic);
                }
                else
                {
                    context.Subscriber.Unsubscribe(topic);
                }
            }
            // The reply lists the connection's full subscription set after the change, not just
            // the topics in this request.
            return RequestResult.Success(
                new SubscriptionResponse { Topics = context.Subscriber.Topics });
        }
    }
}
