using Brinoto.Core.Errors;

namespace Brinoto.Service.Network
{
    /// <summary>
    /// Result of putting back what this service itself applied, when the service is shutting down or a
    /// stop was asked for.
    /// </summary>
    public sealed class ReleaseOutcome
    {
        /// <summary>
        /// This is true only when nothing is left unresolved.
        /// </summary>
        public bool Succeeded { get; set; }

        public ErrorCode FailureCode { get; set; } = ErrorCode.Success;
        public string Detail { get; set; } = string.Empty;

        public int Restored { get; set; }
        public int Conflicts { get; set; }
        /// <summary>
        /// Any change counted here is still in effect on the host.
        /// </summary>
        public int Unresolved { get; set; }
    }
}
