namespace Brinoto.Platform.Processes
{
    /// <summary>
    /// Starts an engine process as a request describes it.
    /// </summary>
    public interface IProcessLauncher
    {
        /// <summary>
        /// Starts the process and returns it running. Throws <see cref="PlatformQueryException"/>
        /// when it cannot be started or contained.
        /// </summary>
        ILaunchedProcess Launch(ProcessLaunchRequest request);
    }
}
