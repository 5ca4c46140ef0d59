namespace Brinoto.Platform.Journal
{
    /// <summary>
    /// How a <see cref="FileJournalStore"/> is opened, and what it stamps on every record.
    /// </summary>
    public sealed class JournalStoreOptions
    {
        public JournalStoreOptions()
        {
            ProductVersion = string.Empty;
            OsVersion = string.Empty;
        }

        /// <summary>
        /// When true the store restricts its directory to SYSTEM and Administrators and refuses
        /// to open if that cannot be done.
        /// </summary>
        public bool RequireRestrictedAcl { get; set; }

        /// <summary>Recorded on each record, so a recovery can tell which release wrote it.</summary>
        public string ProductVersion { get; set; }

        /// <summary>Recorded on each record, so a recovery can tell which Windows it was written on.</summary>
        public string OsVersion { get; set; }
    }
}
