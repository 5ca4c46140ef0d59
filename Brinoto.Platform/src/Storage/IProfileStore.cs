/*
 * Contract for loading and saving the whole profile list at once.
 */
using System.Collections.Generic;
using Brinoto.Core.Profiles;

namespace Brinoto.Platform.Storage
{
    public interface IProfileStore
    {
        IList<Profile> Load();
        void Save(IList<Profile> profiles);
    }
}
