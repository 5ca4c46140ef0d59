namespace Brinoto.Core.Profiles
{
    /// <summary>
    /// The stream transport between the client and the server.
    /// </summary>
    /// <remarks>
    /// Stored by member name, so a member must never be renamed. <see cref="Unknown"/> is only a
    /// placeholder for a value that could not be read; no usable profile carries it.
    /// </remarks>
    public enum TransportKind
    {
        Unknown,
        Tcp,
        WebSocket,
        Grpc,
        Http2,
        HttpUpgrade,
        Quic,
        Kcp
    }
}
