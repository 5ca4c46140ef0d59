namespace Brinoto.Service.Connection
{
    /// <summary>Lifecycle state of the tunnel engine.</summary>
    public enum TunnelState
    {
        Stopped = 0,
        Starting = 1,
        Ready = 2,
        /// <summary>
        /// Faulted is a declared state that Stop never leaves behind.
        /// </summary>
        Faulted = 3,
    }
}
