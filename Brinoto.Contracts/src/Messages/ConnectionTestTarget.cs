namespace Brinoto.Contracts.Messages;

/// <summary>Identifies the verification endpoint used for a connectivity check; see
/// <see cref="ConnectionTestTarget.Custom"/> for the one that carries its own data.</summary>
public enum ConnectionTestTarget
{
    /// <summary>
    /// No explicit numbers: each value follows from its position, so new targets belong at the end.
    /// </summary>
    Google,
    Cloudflare,
    Microsoft,
    Apple,
    GitHub,
    Telegram,

    /// <summary>A target the person supplied.</summary>
    Custom,
}
