using Brinoto.Core.Errors;

namespace Brinoto.Service.Engines
{
    /// <summary>
    /// The outcome of an engine operation.
    ///
    /// <para>Carries a <see cref="BrinotoError"/> rather than a bare boolean, and an
    /// <see cref="EngineStatus"/>, so a caller can both explain the failure and reconcile its own
    /// view of the engine without issuing a second request.</para>
    /// </summary>
    public sealed class EngineOperationResult
    {
        /// <summary>
        /// The constructor is private so every result comes from a factory, keeping Error null
        /// exactly when Succeeded is true.
        /// </summary>
        private EngineOperationResult(bool succeeded, EngineStatus status, BrinotoError error)
        {
            Succeeded = succeeded;
            Status = status;
            Error = error;
        }

        /// <summary>
        /// Whether the operation completed.
        /// </summary>
        public bool Succeeded { get; private set; }

        /// <summary>
        /// Engine status after the operation, successful or not.
        /// </summary>
        public EngineStatus Status { get; private set; }

        /// <summary>
        /// Failure detail when <see cref="Succeeded"/> is false, otherwise null.
        /// </summary>
        public BrinotoError Error { get; private set; }

        /// <summary>
        /// A successful result.
        /// </summary>
        public static EngineOperationResult Success(EngineStatus status)
        {
            return new EngineOperationResult(true, status, null);
        }

        /// <summary>
        /// A failed result.
        /// </summary>
        public static EngineOperationResult Failure(EngineStatus status, BrinotoError error)
        {
            return new EngineOperationResult(false, status, error);
        }

        /// <summary>
        /// A failed result built from an error code and technical detail.
        /// </summary>
        public static EngineOperationResult Failure(EngineStatus status, ErrorCode code, string technicalDetail)
        {
            // No third argument is passed to the error here; use the other overload when the error
            // needs more than a code and detail.
            return new EngineOperationResult(
                false,
                status,
                new BrinotoError(code, technicalDetail, null));
        }
    }
}
