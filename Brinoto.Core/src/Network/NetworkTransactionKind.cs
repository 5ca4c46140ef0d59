namespace Brinoto.Core.Network
{
    /// <summary>What a network transaction was opened for.</summary>
    /// <remarks>Kept in the journal, so the numbers are fixed.</remarks>
    public enum NetworkTransactionKind
    {
        /// <summary>Not recorded.</summary>
        Unspecified = 0,

        /// <summary>Routes and name servers that carry the host's traffic into the tunnel.</summary>
        Connect = 1
    }
}
