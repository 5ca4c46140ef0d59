namespace Brinoto.App.Services
{
    /// <summary>The window's own preferences, one copy per user. Nothing here reaches the service.</summary>
    public sealed class UiSettings
    {
        public UiSettings()
        {
            Notifications = true;
            AutomaticUpdateChecks = true;
        }

        /// <summary>"en-US" or "fa-IR"; null until chosen, which gives English.</summary>
        public string Language { get; set; }

        public ThemePreference Theme { get; set; }

        public CloseAction OnClose { get; set; }

        public bool Notifications { get; set; }

        public bool AutomaticUpdateChecks { get; set; }

        public bool LaunchAtStartup { get; set; }

        /// <summary>The connection test destination, as <c>ConnectionTestRequest.Target</c> numbers it.</summary>
        public int TestTarget { get; set; }

        public string TestCustomUrl { get; set; }

        public string SelectedProfileId { get; set; }

        public bool HasWindowPlacement { get; set; }

        public double WindowWidth { get; set; }

        public double WindowHeight { get; set; }

        public double WindowLeft { get; set; }

        public double WindowTop { get; set; }

        public bool WindowMaximized { get; set; }
    }

    /// <summary>The palette. System follows the Windows app setting.</summary>
    public enum ThemePreference
    {
        System,
        Light,
        Dark,
    }

    /// <summary>What the window's close button does.</summary>
    public enum CloseAction
    {
        MinimizeToTray,
        ExitInterface,
    }
}
