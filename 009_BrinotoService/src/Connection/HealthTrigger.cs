namespace Brinoto.Service.Connection
{
    /// <summary>What caused a health check to run.</summary>
    public enum HealthTrigger
    {
        Periodic = 0,
        /// <summary>
        /// Critical marks a check caused by an event rather than by the schedule.
        /// </summary>
        Critical = 1,
    }
}
