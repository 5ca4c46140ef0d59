/*
 * Answers the status request by returning whatever the supplied status source reports as a
 * success, without reading the request payload or ever producing a failure.
 */
using System;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Answers <c>status.get</c> from the status source the host supplies.
    /// </summary>
    public sealed class StatusHandler : IRequestHandler
    {
        private readonly IStatusSource _source;

        public StatusHandler(IStatusSource source)
        {
            // A null source is rejected here, so Handle can call the source without checking it.
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            _source = source;
        }

        public string Method
        {
            get { return "status.get"; }
        }

        public bool IsExpensive
        {
            get { return false; }
        }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            // Any payload, including none, gets the same answer.
            return RequestResult.Success(_source.GetStatus());
        }
    }
}
