using Brinoto.Contracts;
using Brinoto.Contracts.Messages;
using Brinoto.Contracts.Transport;
using Brinoto.Core.Diagnostics;
using Brinoto.Diagnostics.Redaction;
using Brinoto.Platform;

namespace Brinoto.Service.Ipc
{
    /// <summary>
    /// Answers <c>diagnostics.snapshot</c> with the same report a local collection
    /// produces.
    ///
    /// <para>The report travels as its own JSON rather than as one message per
    /// measurement, so there is only one schema for it.</para>
    ///
    /// <para>Redaction is applied here, in the service, when the caller asks for it.
    /// Doing it in the client instead would ship the unredacted report across the pipe
    /// and make redaction a property of one client rather than of the service.</para>
    /// </summary>
    public sealed class SnapshotHandler : IRequestHandler
    {
        private readonly NetworkSnapshotCollector _collector;
        private readonly string _toolVersion;

        public SnapshotHandler(NetworkSnapshotCollector collector, string toolVersion)
        {
            if (collector == null)
            {
                throw new System.ArgumentNullException("collector");
            }
            _collector = collector;
            // A null tool version falls back to the service name so the report always carries one.
            _toolVersion = toolVersion ?? "Brinoto.Service";
        }

        public string Method
        {
            get { return "diagnostics.snapshot"; }
        }

        public bool IsExpensive
        {
            get { return true; }
        }

        public RequestResult Handle(string payloadJson, RequestContext context)
        {
            var redact = false;
            // An empty or absent payload means an unredacted snapshot; only a present payload that
            // fails to decode is an error.
            if (!string.IsNullOrEmpty(payloadJson))
            {
                var request = IpcJson.TryDeserialize<SnapshotRequest>(payloadJson);
                if (request == null)
                {
                    return RequestResult.Failure(
                        Core.Errors.ErrorCode.MalformedPayload,
                        "The snapshot payload did not decode.");
                }
                redact = request.Redact;
            }

            // The report is captured on each call, which is why this handler is marked expensive
            // and limited more tightly.
            var report = _collector.Capture(_toolVersion, null, null);
            if (redact)
            {
                // Redaction mutates the report in place before serialisation, so the unredacted
                // form never reaches the pipe.
                SnapshotRedactor.Redact(report);
            }

            return RequestResult.Success(new SnapshotResponse
            {
                SnapshotJson = IpcJson.Serialize(report),
                Redacted = redact
            });
        }
    }
}
