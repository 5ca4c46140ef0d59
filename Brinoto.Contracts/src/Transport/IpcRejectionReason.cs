namespace Brinoto.Contracts.Transport;

/// <summary>
/// Why a frame was ignored without terminating the stream.
/// </summary>
public enum IpcRejectionReason
{
    /// <summary>No rejection; this value is never reported to a handler.</summary>
    None,

    /// <summary>The frame could not be parsed.</summary>
    Malformed,

    /// <summary>The contract major version did not match this client.</summary>
    ContractMajorMismatch,

    /// <summary>The frame kind was missing or outside the defined set.</summary>
    InvalidKind,

    /// <summary>The frame's identifier was not the canonical lower-case hyphenated form.</summary>
    InvalidMessageId,

    /// <summary>The frame named a method outside the closed set or a permitted direction.</summary>
    UnknownMethod,

    /// <summary>The frame's serialised body exceeded the configured body ceiling.</summary>
    PayloadTooLarge,

    /// <summary>An event arrived while a response was awaited, or the reverse.</summary>
    UnexpectedKind,
}
