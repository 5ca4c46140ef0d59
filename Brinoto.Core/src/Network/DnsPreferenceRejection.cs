namespace Brinoto.Core.Network
{
    /// <summary>Why <see cref="DnsPreference.TryCreate"/> refused a preference; the name is shown in the error text.</summary>
    public enum DnsPreferenceRejection
    {
        /// <summary>Accepted.</summary>
        None,

        /// <summary>Custom name servers were asked for, but no primary server was given.</summary>
        CustomPrimaryMissing,

        /// <summary>A custom name server is not an IP address.</summary>
        CustomAddressInvalid,

        /// <summary>A custom name server is a loopback, link-local, multicast or unspecified address.</summary>
        CustomAddressUnusable
    }
}
