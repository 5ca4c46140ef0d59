namespace Brinoto.Core.Profiles
{
    /// <summary>
    /// Where a profile came from. Stored by member name.
    /// </summary>
    public enum ProfileOrigin
    {
        /// <summary>Added by the user, from a link or by hand.</summary>
        Manual,

        /// <summary>Produced by a subscription, and replaced whenever it is refreshed.</summary>
        Subscription
    }
}
