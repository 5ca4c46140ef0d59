namespace Brinoto.App.Services
{
    /// <summary>Whether the window can talk to the service. Its text is <c>Link_</c> and the name.</summary>
    public enum ServiceLinkState
    {
        /// <summary>No attempt has finished yet.</summary>
        Connecting,

        /// <summary>The pipe is open and the events are subscribed.</summary>
        Connected,

        /// <summary>The service is not running, or the pipe refused this user.</summary>
        Unavailable,

        /// <summary>The service speaks another contract version.</summary>
        Incompatible,
    }
}
