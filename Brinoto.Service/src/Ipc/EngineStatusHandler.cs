/*
 * Reports the engine supervisor's current status together with the cipher policy flag supplied by
 * a delegate. Both values are read fresh on every request, and the handler keeps no state of its
 * own.
 */
using System;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Service.Engines;

namespace Brinoto.Service.Ipc
{
    public sealed class EngineStatusHandler : IRequestHandler
    {
        private readonly EngineSupervisor _supervisor;
        /// <summary>
        /// Supplies the weak-cipher flag shown in the report. The supervisor's status does not
        /// carry it.
        /// </summary>
        private readonly System.Func<bool> _weakCipherPolicy;

        public EngineStatusHandler(EngineSupervisor supervisor, System.Func<bool> weakCipherPolicy)
        {
            if (supervisor == null) throw new ArgumentNullException("supervisor");
            if (weakCipherPolicy == null) throw new ArgumentNullException("weakCipherPolicy");
            _supervisor = supervisor;
            _weakCipherPolicy = weakCipherPolicy;
        }

        public string Method { get { return "engine.status"; } }

        public bool IsExpensive { get { return false; } }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            // Status and policy are read separately, one after the other.
            return RequestResult.Success(EngineStatusMapper.ToContract(_supervisor.GetStatus(), _weakCipherPolicy.Invoke()));
        }
    }
}
