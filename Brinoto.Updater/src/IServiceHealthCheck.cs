using System;

namespace Brinoto.Updater
{
    /// <summary>
    /// Decides whether the replaced service is answering: a process being
    /// alive says nothing about whether it will do its work.
    /// </summary>
    public interface IServiceHealthCheck
    {
        /// <param name="within">How long it is given to answer.</param>
        /// <param name="report">Where a line for the log goes.</param>
        /// <returns>Whether it answered in time.</returns>
        bool IsHealthy(TimeSpan within, Action<string> report);
    }
}
