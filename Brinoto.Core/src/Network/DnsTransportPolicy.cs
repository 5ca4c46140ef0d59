using System;
using System.Collections.Generic;

namespace Brinoto.Core.Network
{
    /// <summary>What each <see cref="DnsTransportMode"/> means when a name server is asked through the tunnel.</summary>
    public static class DnsTransportPolicy
    {
        /// <summary>The transport mode of a preference that names none.</summary>
        public const DnsTransportMode Default = DnsTransportMode.Automatic;

        /// <summary>True for the modes this build defines.</summary>
        public static bool IsDefined(DnsTransportMode mode)
        {
            return Enum.IsDefined(typeof(DnsTransportMode), mode);
        }

        /// <summary>The transports to try for each name server, in order.</summary>
        public static IList<DnsTransport> Sequence(DnsTransportMode mode)
        {
            switch (mode)
            {
                case DnsTransportMode.Udp:
                    return new List<DnsTransport> { DnsTransport.Udp };
                case DnsTransportMode.Tcp:
                    return new List<DnsTransport> { DnsTransport.Tcp };
                default:
                    return new List<DnsTransport> { DnsTransport.Udp, DnsTransport.Tcp };
            }
        }

        /// <summary>True when an answer that did not fit over one transport is asked for over the next.</summary>
        public static bool FollowsTruncation(DnsTransportMode mode)
        {
            return mode == DnsTransportMode.Automatic || mode == DnsTransportMode.UdpThenTcp;
        }

        /// <summary>True when a transport the path refused is not tried again for the other name servers.</summary>
        public static bool LearnsFromThePath(DnsTransportMode mode)
        {
            return mode == DnsTransportMode.Automatic;
        }

        /// <summary>A short description for the log.</summary>
        public static string Describe(DnsTransportMode mode)
        {
            switch (mode)
            {
                case DnsTransportMode.Automatic:
                    return "automatic (UDP, then TCP, learning from the path)";
                case DnsTransportMode.Udp:
                    return "UDP only";
                case DnsTransportMode.Tcp:
                    return "TCP only";
                case DnsTransportMode.UdpThenTcp:
                    return "UDP, then TCP";
                default:
                    return "undefined (" + ((int)mode).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
            }
        }
    }
}
