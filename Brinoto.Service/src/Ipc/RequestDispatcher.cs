using System;
using System.Collections.Generic;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Errors;
using Brinoto.Diagnostics.Logging;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Routes method names to handlers and shields the pipe loop from handler faults.
    /// </summary>
    /// <remarks>
    /// Handlers are registered once at start-up and only read afterwards, so the
    /// dictionary is immutable-by-convention and needs no lock on the hot read path.
    /// A handler exception becomes a stable error response with no type or member
    /// detail, while the full exception goes to the service log.
    /// </remarks>
    public sealed class RequestDispatcher
    {
        private readonly IDictionary<string, IRequestHandler> _handlers;
        private readonly Logger _logger;

        public RequestDispatcher(IEnumerable<IRequestHandler> handlers, Logger logger)
        {
            if (handlers == null) throw new ArgumentNullException("handlers");
            if (logger == null) throw new ArgumentNullException("logger");
            _logger = logger;
            // Ordinal comparison means method names match case-sensitively and byte for byte,
            // independent of culture.
            _handlers = new Dictionary<string, IRequestHandler>(System.StringComparer.Ordinal);
            foreach (IRequestHandler handler in handlers)
            {
                // A typo in a handler's method name fails start-up instead of leaving that method
                // unreachable at run time.
                if (!IpcMethods.IsKnownMethod(handler.Method))
                {
                    throw new InvalidOperationException("Handler registered for a method the contract does not define: " + handler.Method);
                }
                // A later handler for the same method silently replaces the earlier one.
                _handlers[handler.Method] = handler;
            }
        }

        public ICollection<string> RegisteredMethods { get { return _handlers.Keys; } }

        public bool IsExpensive(string method)
        {
            IRequestHandler handler;
            // An unknown method counts as cheap here; Dispatch then turns it into a failure.
            return _handlers.TryGetValue(method, out handler) && handler.IsExpensive;
        }

        /// <summary>Runs the handler for <paramref name="method"/>; never throws.</summary>
        public RequestResult Dispatch(string method, string payloadJson, RequestContext context)
        {
            IRequestHandler handler;
            if (!_handlers.TryGetValue(method, out handler))
            {
                // Unknown methods are answered as a version mismatch, since a newer client is the
                // expected source of one.
                return RequestResult.Failure(ErrorCode.UnsupportedVersion, "No handler is registered for this method.");
            }
            try
            {
                return handler.Handle(payloadJson, context);
            }
            catch (Exception ex)
            {
                // The exception goes only to the log; the reply below carries no type, message or
                // stack.
                _logger.Error("An IPC handler threw", ex, new LogField("method", method), new LogField("connectionId", context.ConnectionId));
                return RequestResult.Failure(ErrorCode.Internal, "The handler failed. See the service log for detail.");
            }
        }
    }
}
