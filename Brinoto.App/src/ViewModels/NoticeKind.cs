namespace Brinoto.App.ViewModels
{
    /// <summary>What a notice announces, for the notices the tray treats apart.</summary>
    public enum NoticeKind
    {
        Other,
        Connected,
        Dropped,
    }
}
