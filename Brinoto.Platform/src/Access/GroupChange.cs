namespace Brinoto.Platform.Access
{
    /// <summary>What ensuring or removing a local group did.</summary>
    public enum GroupChange
    {
        /// <summary>Nothing needed doing: the group already existed, or was already absent.</summary>
        Unchanged,
        Created,
        Removed,
    }
}
