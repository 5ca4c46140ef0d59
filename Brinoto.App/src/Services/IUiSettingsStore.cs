namespace Brinoto.App.Services
{
    /// <summary>Where the window's preferences are kept.</summary>
    public interface IUiSettingsStore
    {
        /// <summary>Never null: a missing or unreadable file gives the defaults.</summary>
        UiSettings Load();

        void Save(UiSettings settings);
    }
}
