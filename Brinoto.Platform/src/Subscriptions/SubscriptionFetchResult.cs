using Brinoto.Core.Errors;

namespace Brinoto.Platform.Subscriptions
{
    /// <summary>
    /// Outcome of fetching a subscription: the raw document on success, a stable
    /// error on failure.
    /// </summary>
    public sealed class SubscriptionFetchResult
    {
        /// <summary>
        /// Success leaves the error null, so Succeeded is true even when the body itself is null or
        /// empty.
        /// </summary>
        private SubscriptionFetchResult(string body, BrinotoError error)
        {
            Body = body;
            Error = error;
        }

        /// <summary>The subscription document, when the fetch succeeded.</summary>
        public string Body { get; private set; }

        /// <summary>Why the fetch failed, when it did.</summary>
        public BrinotoError Error { get; private set; }

        /// <summary>Whether the fetch succeeded.</summary>
        public bool Succeeded
        {
            get { return Error == null; }
        }

        /// <summary>
        /// The raw <c>subscription-userinfo</c> response header, when the provider sent
        /// one. Null when the header was absent or not supplied.
        /// </summary>
        public string UserInfo { get; private set; }

        /// <summary>
        /// Wraps a fetched document.
        /// </summary>
        public static SubscriptionFetchResult Success(string body)
        {
            return new SubscriptionFetchResult(body, null);
        }

        /// <summary>
        /// Wraps a fetched document together with its usage header, verbatim.
        /// </summary>
        public static SubscriptionFetchResult Success(string body, string userInfo)
        {
            // UserInfo is set only on this path, so it is null for failures and for the
            // single-argument Success.
            return new SubscriptionFetchResult(body, null) { UserInfo = userInfo };
        }

        /// <summary>
        /// Wraps an already classified error.
        /// </summary>
        public static SubscriptionFetchResult Failure(BrinotoError error)
        {
            return new SubscriptionFetchResult(null, error);
        }

        /// <summary>
        /// Creates a failed fetch result from an error code and its technical detail.
        /// </summary>
        public static SubscriptionFetchResult Failure(ErrorCode code, string technicalDetail)
        {
            return new SubscriptionFetchResult(null, new BrinotoError(code, technicalDetail));
        }
    }
}
