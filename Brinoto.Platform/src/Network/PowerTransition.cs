namespace Brinoto.Platform.Network
{
    /// <summary>
    /// A power transition the host reports.
    /// </summary>
    public enum PowerTransition
    {
        /// <summary>The machine is about to sleep or hibernate.</summary>
        Suspending = 0,

        /// <summary>The machine has woken.</summary>
        Resumed = 1,
    }
}
