namespace Brinoto.App.ViewModels
{
    /// <summary>What the tray icon stands for.</summary>
    public enum TrayState
    {
        Connected,
        Degraded,
        Problem,
        Disconnected,
        Working,
    }
}
