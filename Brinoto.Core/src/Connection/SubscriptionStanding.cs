namespace Brinoto.Core.Connection
{
    /// <summary>Where the subscription behind a profile stands, as its provider last reported it.</summary>
    public enum SubscriptionStanding
    {
        /// <summary>Nothing is known about the subscription.</summary>
        Unknown,

        /// <summary>The profile does not come from a subscription.</summary>
        NotApplicable,

        /// <summary>The subscription is in date and has traffic left.</summary>
        Active,

        /// <summary>The subscription's expiry date has passed.</summary>
        Expired,

        /// <summary>The subscription's traffic allowance is used up.</summary>
        QuotaExhausted
    }
}
