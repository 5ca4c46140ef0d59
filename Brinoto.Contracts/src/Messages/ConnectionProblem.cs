namespace Brinoto.Contracts.Messages;

/// <summary>
/// The most likely cause of a failed connection, as presented to the person.
/// </summary>
public enum ConnectionProblem
{
    /// <summary>
    /// Unknown is the zero value, for when no likelier cause was found.
    /// </summary>
    Unknown = 0,
    ServiceNotRunning = 1,
    NoInternet = 2,
    ServerNameNotFound = 3,
    ServerUnreachable = 4,
    ServerPortClosed = 5,
    ServerRefusedTraffic = 6,
    NoInternetThroughTunnel = 7,
    AdapterOrRouteProblem = 8,
    OtherVpnInTheWay = 9,
    AccountExpired = 10,
    QuotaExhausted = 11,
    NetworkSettingsBlocked = 12,
    ConnectionProgramFailed = 13,
}
