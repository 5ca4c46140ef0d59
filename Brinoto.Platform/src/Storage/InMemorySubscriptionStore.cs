/*
 * Keeps subscription records in one list guarded by a single lock. Load returns a new list on each
 * call, and Save replaces the whole contents.
 */
using System.Collections.Generic;
using Brinoto.Core.Subscriptions;

namespace Brinoto.Platform.Storage
{
    using SubscriptionRecord = Brinoto.Core.Subscriptions.SubscriptionRecord;

    /// <summary>
    /// Holds subscription records in process memory only; the testable counterpart of
    /// <see cref="EncryptedFileSubscriptionStore"/>.
    /// </summary>
    public sealed class InMemorySubscriptionStore : ISubscriptionStore
    {
        private readonly object _gate = new object();
        private readonly List<SubscriptionRecord> _records = new List<SubscriptionRecord>();

        /// <inheritdoc />
        public IList<SubscriptionRecord> Load()
        {
            lock (_gate)
            {
                return new List<SubscriptionRecord>(_records);
            }
        }

        /// <inheritdoc />
        public void Save(IList<SubscriptionRecord> subscriptions)
        {
            lock (_gate)
            {
                _records.Clear();
                // A null list empties the store instead of throwing.
                if (subscriptions != null)
                {
                    _records.AddRange(subscriptions);
                }
            }
        }
    }
}
