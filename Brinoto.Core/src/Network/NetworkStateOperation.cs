namespace Brinoto.Core.Network
{
    /// <summary>What a planned step does to its piece of state.</summary>
    /// <remarks>Kept in the journal, so the numbers are fixed.</remarks>
    public enum NetworkStateOperation
    {
        /// <summary>No operation; a planned step refuses it.</summary>
        Unspecified = 0,

        /// <summary>The state does not exist before and does afterwards.</summary>
        Create = 1,

        /// <summary>The state exists before and is changed.</summary>
        Modify = 2,

        /// <summary>The state exists before and does not afterwards.</summary>
        Delete = 3
    }
}
