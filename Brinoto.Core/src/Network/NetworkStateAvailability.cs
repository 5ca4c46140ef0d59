namespace Brinoto.Core.Network
{
    /// <summary>Whether a <see cref="NetworkStateValue"/> was found, found absent, or could not be read.</summary>
    /// <remarks>Kept in the journal, so the numbers are fixed. Zero is the value that vouches for nothing.</remarks>
    public enum NetworkStateAvailability
    {
        /// <summary>The state could not be read.</summary>
        Unreadable = 0,

        /// <summary>The state was looked for and does not exist.</summary>
        Absent = 1,

        /// <summary>The state exists and its fields were read.</summary>
        Present = 2
    }
}
