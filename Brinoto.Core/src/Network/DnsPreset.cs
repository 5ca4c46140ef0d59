using System;
using System.Collections.Generic;

namespace Brinoto.Core.Network
{
    /// <summary>A well-known public name-server pair the user can pick by name.</summary>
    public sealed class DnsPreset
    {
        public DnsPreset(DnsMode mode, string name, NetworkAddress primary, NetworkAddress secondary)
        {
            Mode = mode;
            Name = name;
            Primary = primary;
            Secondary = secondary;
        }

        public DnsMode Mode { get; private set; }

        public string Name { get; private set; }

        public NetworkAddress Primary { get; private set; }

        public NetworkAddress Secondary { get; private set; }
    }

    /// <summary>The presets, one per named <see cref="DnsMode"/>.</summary>
    public static class DnsPresets
    {
        private static readonly DnsPreset[] Presets =
        {
            new DnsPreset(DnsMode.Cloudflare, "Cloudflare", NetworkAddress.Parse("1.1.1.1"), NetworkAddress.Parse("1.0.0.1")),
            new DnsPreset(DnsMode.Google, "Google", NetworkAddress.Parse("8.8.8.8"), NetworkAddress.Parse("8.8.4.4")),
            new DnsPreset(DnsMode.Quad9, "Quad9", NetworkAddress.Parse("9.9.9.9"), NetworkAddress.Parse("149.112.112.112")),
        };

        /// <summary>Every preset, in the order of their modes.</summary>
        public static IEnumerable<DnsPreset> All
        {
            get { return Array.AsReadOnly(Presets); }
        }

        /// <summary>The preset for the mode, or null when the mode names none.</summary>
        public static DnsPreset Find(DnsMode mode)
        {
            foreach (DnsPreset preset in Presets)
            {
                if (preset.Mode == mode)
                {
                    return preset;
                }
            }
            return null;
        }
    }
}
