namespace Brinoto.Contracts.Messages;

/// <summary>
/// The role a frame plays in a request/response conversation, or an unsolicited event.
/// </summary>
public enum IpcMessageKind
{
    /// <summary>No kind was present or the value was not defined. Never sent deliberately.</summary>
    Unknown = 0,

    /// <summary>A request expecting exactly one response frame carrying the same message identifier.</summary>
    Request = 1,

    /// <summary>The single response to a request.</summary>
    Response = 2,

    /// <summary>An unsolicited notification.</summary>
    Event = 3,
}
