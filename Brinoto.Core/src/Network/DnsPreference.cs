namespace Brinoto.Core.Network
{
    /// <summary>
    /// The user's name-server preference, validated. Immutable: a change is a new preference made
    /// through <see cref="TryCreate"/>.
    /// </summary>
    public sealed class DnsPreference
    {
        /// <summary>No manual choice: the service chooses, over the default transport.</summary>
        public static readonly DnsPreference Default =
            new DnsPreference(false, DnsMode.Automatic, null, null, DnsTransportPolicy.Default);

        private DnsPreference(
            bool manualEnabled,
            DnsMode mode,
            NetworkAddress customPrimary,
            NetworkAddress customSecondary,
            DnsTransportMode transport)
        {
            ManualEnabled = manualEnabled;
            Mode = mode;
            CustomPrimary = customPrimary;
            CustomSecondary = customSecondary;
            Transport = transport;
        }

        /// <summary>True when the user's own choice is in force; false leaves the choice to the service.</summary>
        public bool ManualEnabled { get; private set; }

        /// <summary>The mode chosen, kept while the manual choice is switched off.</summary>
        public DnsMode Mode { get; private set; }

        /// <summary>The mode in force: the chosen one when the manual choice is on, otherwise automatic.</summary>
        public DnsMode EffectiveMode
        {
            get { return ManualEnabled ? Mode : DnsMode.Automatic; }
        }

        /// <summary>The transport chosen, kept while it has no effect.</summary>
        public DnsTransportMode Transport { get; private set; }

        /// <summary>
        /// True when the name servers in force are asked through the tunnel, so how they are asked
        /// is a choice; false when they are the network's own and are left alone.
        /// </summary>
        public bool ChoosesTransport
        {
            get { return EffectiveMode != DnsMode.NetworkDns; }
        }

        /// <summary>The transport in force.</summary>
        public DnsTransportMode EffectiveTransport
        {
            get { return ManualEnabled && ChoosesTransport ? Transport : DnsTransportPolicy.Default; }
        }

        /// <summary>True when the network's own name servers are in force, so lookups leave outside the tunnel.</summary>
        public bool PermitsNetworkDns
        {
            get { return EffectiveMode == DnsMode.NetworkDns; }
        }

        /// <summary>The first custom name server; null unless the mode is <see cref="DnsMode.Custom"/>.</summary>
        public NetworkAddress CustomPrimary { get; private set; }

        /// <summary>The second custom name server, or null.</summary>
        public NetworkAddress CustomSecondary { get; private set; }

        /// <summary>
        /// Validates and builds a preference. Custom addresses are read only for
        /// <see cref="DnsMode.Custom"/>, where a primary is required.
        /// </summary>
        public static DnsPreferenceRejection TryCreate(
            bool manualEnabled,
            DnsMode mode,
            string customPrimary,
            string customSecondary,
            DnsTransportMode transport,
            out DnsPreference preference)
        {
            preference = null;

            NetworkAddress primary = null;
            NetworkAddress secondary = null;
            if (mode == DnsMode.Custom)
            {
                if (string.IsNullOrWhiteSpace(customPrimary))
                {
                    return DnsPreferenceRejection.CustomPrimaryMissing;
                }

                DnsPreferenceRejection rejection = TryReadAddress(customPrimary, out primary);
                if (rejection != DnsPreferenceRejection.None)
                {
                    return rejection;
                }

                if (!string.IsNullOrWhiteSpace(customSecondary))
                {
                    rejection = TryReadAddress(customSecondary, out secondary);
                    if (rejection != DnsPreferenceRejection.None)
                    {
                        return rejection;
                    }
                }
            }

            preference = new DnsPreference(manualEnabled, mode, primary, secondary, transport);
            return DnsPreferenceRejection.None;
        }

        private static DnsPreferenceRejection TryReadAddress(string text, out NetworkAddress address)
        {
            if (!NetworkAddress.TryParse(text.Trim(), out address))
            {
                return DnsPreferenceRejection.CustomAddressInvalid;
            }

            if (address.IsUnroutableForTunnel)
            {
                address = null;
                return DnsPreferenceRejection.CustomAddressUnusable;
            }

            return DnsPreferenceRejection.None;
        }
    }

    /// <summary>Where the connection reads the name-server preference in force.</summary>
    public interface IDnsPreferenceSource
    {
        DnsPreference Current { get; }
    }

    /// <summary>A source that always gives <see cref="DnsPreference.Default"/>.</summary>
    public sealed class DefaultDnsPreferenceSource : IDnsPreferenceSource
    {
        public DnsPreference Current
        {
            get { return DnsPreference.Default; }
        }
    }
}
