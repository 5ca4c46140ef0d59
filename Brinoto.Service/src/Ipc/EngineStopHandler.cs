/*
 * Stops the supervised engine and answers with the engine status that follows the stop.
 */
using System;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Service.Engines;

namespace Brinoto.Service.Ipc
{
    public sealed class EngineStopHandler : IRequestHandler
    {
        private readonly EngineSupervisor _supervisor;

        public EngineStopHandler(EngineSupervisor supervisor)
        {
            if (supervisor == null) throw new ArgumentNullException("supervisor");
            _supervisor = supervisor;
        }

        public string Method { get { return "engine.stop"; } }

        public bool IsExpensive { get { return false; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            // Blocks for the supervisor's grace period and, failing that, a bounded force-kill. Never indefinite.
            EngineOperationResult result = _supervisor.Stop();
            // A failed stop returns the supervisor's error instead of a status.
            if (!result.Succeeded) return RequestResult.Failure(result.Error);
            // After a stop, the report always shows the weak-cipher policy as false, whatever
            // policy was recorded at start.
            return RequestResult.Success(EngineStatusMapper.ToContract(result.Status, false));
        }
    }
}
