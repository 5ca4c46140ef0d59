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
}
