/*
 * Contract for loading and saving the single stored DNS preference.
 */
using Brinoto.Core.Network;

namespace Brinoto.Platform.Storage
{
    public interface IDnsPreferenceStore
    {
        DnsPreference Load();
        void Save(DnsPreference preference);
    }
}
