/*
 * Contract for fetching a subscription from a URL and returning a result object.
 */
namespace Brinoto.Platform.Subscriptions
{
    public interface ISubscriptionFetcher
    {
        SubscriptionFetchResult Fetch(string url);
    }
}
