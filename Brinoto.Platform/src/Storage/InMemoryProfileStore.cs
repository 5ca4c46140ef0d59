using System.Collections.Generic;
using Brinoto.Core.Profiles;

namespace Brinoto.Platform.Storage
{
    /// <summary>
    /// Holds profiles in process memory only. Nothing survives the process, and nothing is written anywhere,
    /// which makes the contract directly testable.
    /// </summary>
    public sealed class InMemoryProfileStore : IProfileStore
    {
        private readonly object _gate = new object();
        private readonly List<Profile> _profiles = new List<Profile>();

        /// <inheritdoc />
        public IList<Profile> Load()
        {
            lock (_gate)
            {
                // Returns a copy of the list, but the Profile objects themselves are shared with
                // the caller.
                return new List<Profile>(_profiles);
            }
        }

        /// <inheritdoc />
        public void Save(IList<Profile> profiles)
        {
            lock (_gate)
            {
                _profiles.Clear();
                // Null clears the store instead of throwing, unlike the file-backed store.
                if (profiles != null)
                {
                    _profiles.AddRange(profiles);
                }
            }
        }
    }
}
