using System;
using System.Collections.Generic;
using Brinoto.Contracts.Transport;

namespace Brinoto.App.Services
{
    /// <summary>
    /// The outcome of one request to the service.
    /// <para>
    /// Exactly one of <see cref="Value"/> and <see cref="Error"/> is meaningful. Code that has
    /// to report a call's outcome asks this rather than catching exceptions, so the same result
    /// is reachable whether the failure was an application answer or a transport one.
    /// </para>
    /// </summary>
    public sealed class ServiceCallResult<T> where T : class
    {
        private ServiceCallResult(T value, ErrorInfo error)
        {
            Value = value;
            Error = error;
        }

        /// <summary>The service's answer, present when the call succeeded.</summary>
        public T Value { get; private set; }

        /// <summary>What went wrong, present when the call did not.</summary>
        public ErrorInfo Error { get; private set; }

        /// <summary>True when <see cref="Value"/> is the answer to ask for.</summary>
        public bool Succeeded
        {
            // Success is judged by Error alone, so a successful call may still carry a null Value;
            // callers check both where it matters.
            get { return Error == null; }
        }

        public static ServiceCallResult<T> Success(T value)
        {
            return new ServiceCallResult<T>(value, null);
        }

        public static ServiceCallResult<T> Failure(ErrorInfo error)
        {
            return new ServiceCallResult<T>(null, error);
        }
    }

    /// <summary>
    /// A failure the service reported, in a shape that is the same whether it arrived as an
    /// application answer or as a transport one.
    /// </summary>
    public sealed class ErrorInfo
    {
        /// <summary>Named parameters for the user's line; empty when the failure carries none.</summary>
        public IDictionary<string, string> Arguments { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public ErrorInfo(int code, string codeName, string technicalDetail = null)
        {
            Code = code;
            CodeName = codeName;
            TechnicalDetail = technicalDetail;
        }

        /// <summary>The numeric error code.</summary>
        public int Code { get; private set; }

        /// <summary>The symbolic name, used to look the user's line up.</summary>
        public string CodeName { get; private set; }

        /// <summary>Detail for diagnostics. Never shown verbatim.</summary>
        public string TechnicalDetail { get; private set; }

        /// <summary>The service could not be reached at all.</summary>
        public static ErrorInfo Unavailable()
        {
            // These codes sit apart from the service's own codes, so transport failures share the
            // ErrorInfo shape and the CodeName lookup.
            return new ErrorInfo(10002, "ServiceUnavailable");
        }

        /// <summary>The service is there but speaks a contract this build does not.</summary>
        public static ErrorInfo Incompatible()
        {
            return new ErrorInfo(10001, "ContractVersionMismatch");
        }

        /// <summary>The service did not answer in time.</summary>
        public static ErrorInfo TimedOut()
        {
            return new ErrorInfo(10003, "ServiceTimedOut");
        }
    }
}
