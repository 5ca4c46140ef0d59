namespace Brinoto.Platform.Updates
{
    /// <summary>
    /// Final result of applying an update: installed, rolled back, or left broken.
    /// </summary>
    public enum UpdateOutcomeKind
    {
        Installed,
        RolledBack,
        Broken,

        /// <summary>The updater's name for <see cref="Installed"/>.</summary>
        Applied = Installed,

        /// <summary>
        /// The updater's name for <see cref="RolledBack"/>: the update did not install and the
        /// previous version is the one in place.
        /// </summary>
        Failed = RolledBack,
    }
}
