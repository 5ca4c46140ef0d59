using System;
using Brinoto.Core.Errors;

namespace Brinoto.Service.Ipc
{
    /// <summary>The outcome of one request, which the dispatcher wraps into a response envelope.</summary>
    public sealed class RequestResult
    {
        /// <summary>
        /// Private so the only way in is through the factories, which keep exactly one of payload
        /// and error set.
        /// </summary>
        private RequestResult(object payload, BrinotoError error)
        {
            Payload = payload;
            Error = error;
        }

        /// <summary>The payload object for a success, serialized by the dispatcher.</summary>
        public object Payload { get; private set; }

        /// <summary>Present exactly when <see cref="Succeeded"/> is false.</summary>
        public BrinotoError Error { get; private set; }

        public bool Succeeded { get { return Error == null; } }

        public static RequestResult Success(object payload)
        {
            // A null payload would read as a success with nothing to serialize, so it is refused
            // at the source.
            if (payload == null) throw new ArgumentNullException("payload");
            return new RequestResult(payload, null);
        }

        public static RequestResult Failure(BrinotoError error)
        {
            if (error == null) throw new ArgumentNullException("error");
            return new RequestResult(null, error);
        }

        public static RequestResult Failure(ErrorCode code, string technicalDetail)
        {
            return Failure(new BrinotoError(code, technicalDetail));
        }
    }
}
