using System;

namespace Brinoto.Core.Profiles
{
    /// <summary>
    /// The server a profile connects to: a host name or IP address literal, and a port.
    /// </summary>
    /// <remarks>
    /// An IPv6 literal is held bare, without brackets.
    /// </remarks>
    public sealed class ServerEndpoint
    {
        public ServerEndpoint(string host, int port)
        {
            if (string.IsNullOrEmpty(host))
            {
                throw new ArgumentException("A server host is required.", "host");
            }

            if (port < 1 || port > 65535)
            {
                throw new ArgumentOutOfRangeException("port", "A port is between 1 and 65535.");
            }

            Host = host;
            Port = port;
        }

        public string Host { get; private set; }

        public int Port { get; private set; }
    }
}
