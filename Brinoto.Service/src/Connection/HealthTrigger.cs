namespace Brinoto.Service.Connection
{
    /// <summary>What caused a health check to run.</summary>
    /// <remarks>Why the health check reported.</remarks>
    public enum HealthTrigger
    {
        /// <summary>
        /// A periodic pass with everything still in place.
        /// </summary>
        Periodic = 0,
        /// <summary>
        /// Critical marks a check caused by an event rather than by the schedule.
        /// Something the connected invariant depends on was lost, or connectivity
        /// verification failed past its threshold. Whether this turns into an attempt is
        /// the coordinator's decision.
        /// </summary>
        Critical = 1,
    }
}
