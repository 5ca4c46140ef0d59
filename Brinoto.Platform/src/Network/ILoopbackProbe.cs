using System;

namespace Brinoto.Platform.Network
{
    /// <summary>
    /// Checks whether a local listener has come up.
    /// </summary>
    public interface ILoopbackProbe
    {
        /// <summary>Whether 127.0.0.1 at the port accepts a connection within the timeout.</summary>
        bool IsListening(int port, TimeSpan timeout);
    }
}
