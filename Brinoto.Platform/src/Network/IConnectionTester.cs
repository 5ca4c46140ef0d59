using System;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Fetches an address through whatever the host's traffic now passes through, to show the
    /// user that the connection carries traffic.
    /// </summary>
    public interface IConnectionTester
    {
        /// <summary>
        /// One GET of the address. A destination that is not publicly routable is refused with
        /// <c>ErrorCode.ConnectionTestRefused</c> before any request is made.
        /// </summary>
        ConnectionTestOutcome Test(Uri address, TimeSpan timeout);

        /// <summary>The first few kilobytes of a 200 answer as text, or null for anything else.</summary>
        string ReadSmallText(Uri address, TimeSpan timeout);
    }
}
