/*
 * Possible Windows service states, including not installed and unknown.
 */
namespace Brinoto.Platform.ServiceControl
{
    public enum WindowsServiceState
    {
        NotInstalled,
        Stopped,
        StartPending,
        StopPending,
        Running,
        Unknown,
    }
}
