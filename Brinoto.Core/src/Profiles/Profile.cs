using System;
using System.Globalization;

namespace Brinoto.Core.Profiles
{
    /// <summary>
    /// One server configuration: protocol, server, transport, security layer and credentials.
    /// </summary>
    /// <remarks>
    /// A new profile starts as plain TCP with no security layer and empty credentials, so none of
    /// <see cref="Transport"/>, <see cref="Security"/> or <see cref="Credentials"/> is ever
    /// <c>null</c>.
    /// </remarks>
    public sealed class Profile
    {
        public Profile(string id, ProxyProtocol protocol, ServerEndpoint endpoint)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("A profile id is required.", "id");
            }

            if (endpoint == null)
            {
                throw new ArgumentNullException("endpoint");
            }

            Id = id;
            Protocol = protocol;
            Endpoint = endpoint;
            Origin = ProfileOrigin.Manual;
        }

        public string Id { get; private set; }

        public ProxyProtocol Protocol { get; private set; }

        public ServerEndpoint Endpoint { get; private set; }

        /// <summary>The name shown to the user, or <c>null</c> when the profile has none.</summary>
        public string DisplayName { get; set; }

        public ProfileOrigin Origin { get; set; }

        /// <summary>The subscription that produced the profile, or <c>null</c>.</summary>
        public string SubscriptionId { get; set; }

        public TransportSettings Transport { get; set; } = new TransportSettings(TransportKind.Tcp);

        public SecuritySettings Security { get; set; } = new SecuritySettings(SecurityKind.None);

        public ProfileCredentials Credentials { get; set; } = new ProfileCredentials();

        /// <summary>
        /// A summary safe to log: protocol, transport and security layer, for example
        /// <c>Vless/WebSocket/Tls</c>. No host, name or credential.
        /// </summary>
        public string DescribeShape()
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}/{1}/{2}",
                Protocol,
                Transport.Kind,
                Security.Kind);
        }
    }
}
