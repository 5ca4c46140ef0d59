using Brinoto.Core.Errors;
using Brinoto.Engines;

namespace Brinoto.Service.Engines
{
    /// <summary>Lifecycle state of one supervised engine.</summary>
    public enum EngineRunState
    {
        Stopped,
        Starting,
        Running,
        Stopping,
        Restarting,
        Failed,
    }

    /// <summary>What the supervisor decided to do about an unexpected exit.</summary>
    public enum CrashResponse
    {
        /// <summary>Respawn, subject to the restart-rate limit.</summary>
        Restart = 1,
        /// <summary>Give up and leave the engine in the Failed state.</summary>
        GiveUp
    }
}
