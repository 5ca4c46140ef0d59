/*
 * Contract for persisting subscription records; Save takes the full list, not single entries.
 */
using System.Collections.Generic;
using Brinoto.Core.Subscriptions;

namespace Brinoto.Platform.Storage
{
    public interface ISubscriptionStore
    {
        IList<SubscriptionRecord> Load();
        void Save(IList<SubscriptionRecord> subscriptions);
    }
}
