namespace Brinoto.Core.Connection
{
    /// <summary>Why a connection attempt was started.</summary>
    public enum AttemptTrigger
    {
        /// <summary>The user asked to connect.</summary>
        UserRequest,

        /// <summary>The service is re-establishing a connection it lost.</summary>
        Reconnect
    }
}
