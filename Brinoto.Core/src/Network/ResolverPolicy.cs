using System;
using System.Collections.Generic;

namespace Brinoto.Core.Network
{
    /// <summary>What is to be done about name servers for a connection.</summary>
    public enum DnsResolution
    {
        /// <summary>Name resolution is left to the applications; the host's name servers are not touched.</summary>
        UseClientApps,

        /// <summary>The name server supplied with the connection is used as it is.</summary>
        UseSuppliedTunnelServer,

        /// <summary>The host's own name servers stay in force.</summary>
        LeaveUnchanged,

        /// <summary>The first candidate that answers through the tunnel is used.</summary>
        ChooseAutomatically,

        /// <summary>No safe choice exists.</summary>
        Refused
    }

    /// <summary>The outcome of <see cref="ResolverPolicy.Decide"/>.</summary>
    public sealed class DnsDecision
    {
        private readonly List<NetworkAddress> _candidates = new List<NetworkAddress>();

        public DnsDecision(DnsResolution resolution, string reason, bool leakAccepted, bool userChosen)
        {
            Resolution = resolution;
            Reason = reason ?? string.Empty;
            LeakAccepted = leakAccepted;
            UserChosen = userChosen;
        }

        public DnsResolution Resolution { get; private set; }

        /// <summary>The name servers to try, in order.</summary>
        public IList<NetworkAddress> Candidates { get { return _candidates; } }

        /// <summary>What the user is told.</summary>
        public string Reason { get; private set; }

        /// <summary>True when lookups knowingly leave outside the tunnel.</summary>
        public bool LeakAccepted { get; private set; }

        /// <summary>True when the candidates are the user's choice rather than the service's.</summary>
        public bool UserChosen { get; private set; }
    }

    /// <summary>Decides, from the preference in force, which name servers a connection uses.</summary>
    public static class ResolverPolicy
    {
        private static readonly KeyValuePair<NetworkAddress, int>[] PrivateNetworks =
        {
            Prefix("10.0.0.0", 8),
            Prefix("172.16.0.0", 12),
            Prefix("192.168.0.0", 16),
            Prefix("100.64.0.0", 10),
            Prefix("169.254.0.0", 16),
            Prefix("127.0.0.0", 8),
            Prefix("fc00::", 7),
            Prefix("fe80::", 10),
            Prefix("::1", 128),
        };

        /// <summary>
        /// Decides for a connection leaving through <paramref name="egress"/>. A
        /// <paramref name="serverAddress"/> is a name server supplied with the connection; it is
        /// used only when the user has made no choice of their own.
        /// </summary>
        public static DnsDecision Decide(
            DnsPreference preference,
            NetworkUnderlay underlay,
            NetworkInterfaceId egress,
            NetworkAddress serverAddress)
        {
            DnsPreference current = preference ?? DnsPreference.Default;
            DnsMode mode = current.EffectiveMode;

            if (mode == DnsMode.NetworkDns)
            {
                if (underlay == null || underlay.Find(egress) == null)
                {
                    return new DnsDecision(DnsResolution.Refused,
                        "The network's own name servers were chosen, but the adapter that would supply them was not found.",
                        false, true);
                }

                return new DnsDecision(DnsResolution.LeaveUnchanged,
                    "Your network's own name servers are used, as you chose, so the names of the sites you visit are looked up outside the tunnel.",
                    true, true);
            }

            if (mode == DnsMode.Automatic && serverAddress != null)
            {
                DnsDecision supplied = new DnsDecision(DnsResolution.UseSuppliedTunnelServer,
                    "The name server supplied with this connection is used.", false, false);
                supplied.Candidates.Add(serverAddress);
                return supplied;
            }

            if (mode == DnsMode.Custom)
            {
                if (current.CustomPrimary == null)
                {
                    return new DnsDecision(DnsResolution.Refused,
                        "Your own name servers were chosen, but none is set.", false, true);
                }

                DnsDecision custom = new DnsDecision(DnsResolution.ChooseAutomatically,
                    "The name server you entered is used through the tunnel.", false, true);
                custom.Candidates.Add(current.CustomPrimary);
                if (current.CustomSecondary != null && !current.CustomSecondary.Equals(current.CustomPrimary))
                {
                    custom.Candidates.Add(current.CustomSecondary);
                }
                return custom;
            }

            DnsPreset preset = DnsPresets.Find(mode);
            if (preset != null)
            {
                DnsDecision named = new DnsDecision(DnsResolution.ChooseAutomatically,
                    "The " + preset.Name + " name servers you chose are used through the tunnel.", false, true);
                named.Candidates.Add(preset.Primary);
                named.Candidates.Add(preset.Secondary);
                return named;
            }

            // Automatic: every preset's primary first, then the secondaries, so one provider that
            // is blocked costs one attempt before the next provider is asked.
            DnsDecision automatic = new DnsDecision(DnsResolution.ChooseAutomatically,
                "A public name server that answers through the tunnel is used, so the names of the sites you visit stay inside it.",
                false, false);
            foreach (DnsPreset item in DnsPresets.All)
            {
                automatic.Candidates.Add(item.Primary);
            }
            foreach (DnsPreset item in DnsPresets.All)
            {
                automatic.Candidates.Add(item.Secondary);
            }
            return automatic;
        }

        /// <summary>
        /// True when lookups to <paramref name="resolver"/> would travel through the tunnel: it is not
        /// on a private network, nor directly attached to the adapter the connection leaves through.
        /// </summary>
        public static bool TravelsThroughTunnel(NetworkAddress resolver, UnderlayInterface egress)
        {
            if (resolver == null)
            {
                return false;
            }

            if (IsPrivate(resolver))
            {
                return false;
            }

            return egress == null || !egress.IsOnLink(resolver);
        }

        /// <summary>True for loopback, link-local, private and carrier-grade NAT addresses, and IPv6 unique-local ones.</summary>
        public static bool IsPrivate(NetworkAddress address)
        {
            if (address == null)
            {
                return false;
            }

            foreach (KeyValuePair<NetworkAddress, int> network in PrivateNetworks)
            {
                if (address.IsInPrefix(network.Key, network.Value))
                {
                    return true;
                }
            }
            return false;
        }

        private static KeyValuePair<NetworkAddress, int> Prefix(string address, int length)
        {
            return new KeyValuePair<NetworkAddress, int>(NetworkAddress.Parse(address), length);
        }
    }
}
