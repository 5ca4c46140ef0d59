using System;
using System.Reflection;
using Brinoto.Contracts;
using Brinoto.Contracts.Messages;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Answers <c>service.info</c>. Kept separate from the status request because
    /// status is polled and info effectively never changes, so nothing about either
    /// is allowed to make the other one heavier.
    /// </summary>
    public sealed class ServiceInfoHandler : IRequestHandler
    {
        private readonly DateTime _startedUtc;
        private readonly string _runningAs;

        public ServiceInfoHandler(DateTime startedUtc, string runningAs)
        {
            _startedUtc = startedUtc;
            // A null account name becomes "unknown", so the response always carries a RunningAs
            // value.
            _runningAs = runningAs ?? "unknown";
        }

        public string Method
        {
            get { return "service.info"; }
        }

        public bool IsExpensive
        {
            get { return false; }
        }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            var response = new ServiceInfoResponse();
            // A missing version must never be fabricated. The field stays null and the
            // client says what it knows.
            response.ServiceVersion = Assembly.GetExecutingAssembly().GetName().Version
                                          != null
                ? Assembly.GetExecutingAssembly().GetName().Version.ToString()
                : null;
            response.ContractVersion = ContractVersion.Display;
            // Uptime is truncated to whole seconds; a start 90.9 s ago reports 90. A start time in
            // the future gives a negative number.
            response.UptimeSeconds = (long)(DateTime.UtcNow - _startedUtc).TotalSeconds;
            response.RunningAs = _runningAs;
            return RequestResult.Success(response);
        }
    }
}
