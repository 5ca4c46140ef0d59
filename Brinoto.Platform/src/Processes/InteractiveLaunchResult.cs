namespace Brinoto.Platform.Processes
{
    /// <summary>
    /// Whether a program was started in the signed-in user's session, and what happened.
    /// </summary>
    public sealed class InteractiveLaunchResult
    {
        public InteractiveLaunchResult(bool started, string detail)
        {
            Started = started;
            Detail = detail ?? string.Empty;
        }

        public bool Started { get; private set; }

        /// <summary>For the log: the process and session on success, the reason otherwise.</summary>
        public string Detail { get; private set; }
    }
}
