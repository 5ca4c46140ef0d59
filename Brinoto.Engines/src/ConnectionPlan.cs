using System;
using System.Globalization;
using Brinoto.Core.Profiles;

namespace Brinoto.Engines
{
    /// <summary>
    /// What the bridge must decide before it can build engine configuration from a profile.
    /// Separating it from <see cref="Profile"/> keeps profiles declarative: the same profile
    /// can run with different inbound settings and policies without being mutated (ADR-014).
    /// </summary>
    public sealed class ConnectionPlan
    {
        public ConnectionPlan(
            Profile profile,
            LocalInboundSettings localInbound,
            CompatibilityPolicy compatibilityPolicy = CompatibilityPolicy.SecureOnly)
        {
            // Both are required, because DialAddress and DescribeShape dereference them without
            // checks.
            if (profile == null) throw new ArgumentNullException("profile");
            if (localInbound == null) throw new ArgumentNullException("localInbound");

            Profile = profile;
            LocalInbound = localInbound;
            // Defaults to SecureOnly, so a caller that says nothing gets weak Shadowsocks ciphers
            // refused.
            CompatibilityPolicy = compatibilityPolicy;
        }

        public Profile Profile { get; private set; }
        public LocalInboundSettings LocalInbound { get; private set; }
        public CompatibilityPolicy CompatibilityPolicy { get; private set; }

        /// <summary>
        /// The address the engine actually connects to, which is not always the profile's
        /// endpoint host. Where the server is given as a host name, the bridge resolves it
        /// once, records the address in the transaction journal (ADR-025), and pins it here,
        /// so that afterwards loopback protection, leak protection, and emergency recovery
        /// all see the same address. Re-resolving gives different answers at different times,
        /// which is how a protection covers one address while traffic uses another (ADR-026).
        ///
        /// `Profile.Endpoint.Host` stays the host name: the certificate a secure profile
        /// verifies is issued for the name, so validation and TLS SNI must keep using it
        /// even when the connection is made by address.
        /// </summary>
        public string PinnedServerAddress { get; set; }

        /// <summary>
        /// What the engine dials: the pinned address when there is one, otherwise the
        /// profile's own host.
        /// </summary>
        public string DialAddress
        {
            get
            {
                // An empty pin counts as no pin, so clearing it with an empty string falls back to
                // the host name rather than dialling nothing.
                return string.IsNullOrEmpty(PinnedServerAddress)
                    ? Profile.Endpoint.Host
                    : PinnedServerAddress;
            }
        }

        /// <summary>
        /// A summary safe to log and show in diagnostics (ADR-009): it names the protocol
        /// shape, the transport, the security layer, and the local inbound, and nothing else.
        /// No host, no user name, no secret.
        /// </summary>
        public string DescribeShape()
        {
            // Only shape, bind address, port and policy go in; adding the dial address or endpoint
            // here would put a host into logs.
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0} via {1}:{2} policy={3}",
                Profile.DescribeShape(),
                LocalInbound.BindAddress,
                LocalInbound.Port,
                CompatibilityPolicy);
        }
    }
}
