namespace Brinoto.Contracts;

/// <summary>
/// The lifecycle state of the client connection.
///
/// <para>
/// This enum is a wire contract: the numeric values are serialised as JSON integers. New states
/// are appended; existing values are never renumbered or reused.
/// </para>
/// </summary>
public enum ConnectionState
{
    /// <summary>No connection is active.</summary>
    Disconnected = 0,

    /// <summary>Validating the requested profile.</summary>
    Preparing = 1,

    /// <summary>Running preflight checks before any state is applied.</summary>
    Preflighting = 2,

    /// <summary>Starting the packet engine.</summary>
    StartingEngine = 3,

    /// <summary>Waiting for the engine to report a ready SOCKS inbound.</summary>
    WaitingForEngine = 4,

    /// <summary>Preparing the tunnel transport.</summary>
    PreparingNetwork = 5,

    /// <summary>Starting the tunnel transport.</summary>
    StartingTunnel = 6,

    /// <summary>Configuring routes.</summary>
    ConfiguringRoutes = 7,

    /// <summary>Configuring DNS.</summary>
    ConfiguringDns = 8,

    /// <summary>Verifying connectivity.</summary>
    Verifying = 9,

    /// <summary>Connected and verified.</summary>
    Connected = 10,

    /// <summary>Connected with reduced capability; see announcements for the cause.</summary>
    Degraded = 11,

    /// <summary>Re-establishing the connection after a failure.</summary>
    Reconnecting = 12,

    /// <summary>Tearing down the connection.</summary>
    Disconnecting = 13,

    /// <summary>Recovering from an unclean previous session.</summary>
    Recovering = 14,

    /// <summary>The connection failed; see the failure category and code for the cause.</summary>
    Failed = 15,

    /// <summary>
    /// Disconnected without restoring system settings. This outcome is kept distinct from a normal
    /// disconnect because it implies that one or more machine-wide settings were changed by the
    /// client and were not verified to have been restored.
    /// </summary>
    RecoveryRequired = 16,
}
