namespace Brinoto.App.ViewModels
{
    /// <summary>How much a message asks for attention; picks its colour.</summary>
    public enum NoticeSeverity
    {
        Information,
        Ok,
        Warning,
        Error,
        Fatal,
    }
}
