namespace Brinoto.App.ViewModels
{
    /// <summary>The pages of the main window. Home is the start page.</summary>
    public enum ShellPage
    {
        Home,
        Servers,
        Settings,
        Diagnostics,
        About,
    }
}
