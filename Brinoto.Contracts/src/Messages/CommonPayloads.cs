/*
 * Holds three reply shapes with no behaviour: the packet engine's status and counters, the
 * network-settings journal and recovery counts, and the result of a repair request. Every member
 * is a settable auto-property, so a member left unset keeps the C# default: null, zero, false, or
 * None for the repair Outcome.
 */
namespace Brinoto.Contracts.Messages;

/// <summary>
/// The observable state and counters of the packet engine.
/// </summary>
public sealed class EngineStatusResponse
{
    public string State { get; set; }

    public string EngineName { get; set; }

    public string EngineVersion { get; set; }

    /// <summary>
    /// Nullable, so a status with no SOCKS port can be told apart from a port of zero.
    /// </summary>
    public int? SocksPort { get; set; }

    public string SocksAddress { get; set; }

    public string ProfileId { get; set; }

    public int LastErrorCode { get; set; }

    public string LastErrorDetail { get; set; }

    public int RestartCount { get; set; }

    public bool UsingWeakCipherPolicy { get; set; }

    /// <summary>
    /// DateTime does not enforce the UTC kind; only the name marks what kind is expected.
    /// </summary>
    public System.DateTime ChangedAtUtc { get; set; }
}

public sealed class NetworkStateStatusResponse
{
    public bool ChangesAllowed { get; set; }

    public bool JournalPresent { get; set; }

    public bool JournalDamaged { get; set; }

    public bool JournalRepaired { get; set; }

    public int TransactionsExamined { get; set; }

    public int TransactionsRecovered { get; set; }

    public int StepsRestored { get; set; }

    public int Conflicts { get; set; }

    public int Unresolved { get; set; }

    public int BlockedByCode { get; set; }
}

public sealed class NetworkRepairResponse
{
    public NetworkRepairOutcome Outcome { get; set; }

    public int Restored { get; set; }

    public int Conflicts { get; set; }

    public int Unresolved { get; set; }

    public int TransactionsExamined { get; set; }

    public int TransactionsRecovered { get; set; }

    public bool JournalRepaired { get; set; }

    public bool ChangesAllowed { get; set; }

    public string FailureCodeName { get; set; }
}
