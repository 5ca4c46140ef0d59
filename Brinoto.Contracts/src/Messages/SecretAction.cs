namespace Brinoto.Contracts.Messages;

/// <summary>
/// How an update request changes a stored secret.
/// </summary>
public enum SecretAction
{
    /// <summary>Leave the existing secret value untouched.</summary>
    Keep = 0,

    /// <summary>Store the supplied secret.</summary>
    Replace = 1,

    /// <summary>Remove the stored secret.</summary>
    Clear = 2,
}
