namespace Brinoto.Engines
{
    /// <summary>
    /// Identifies an engine independently of its display name.
    /// </summary>
    public enum EngineId
    {
        /// <summary>Placeholder for an engine that has not been identified.</summary>
        Unknown = 0,

        /// <summary>Xray-core.</summary>
        Xray = 1,

        /// <summary>sing-box.</summary>
        SingBox = 2
    }

    /// <summary>
    /// Which release line of an engine is in use.
    /// </summary>
    public enum EngineChannel
    {
        /// <summary>Placeholder for a channel that has not been identified.</summary>
        Unknown = 0,

        /// <summary>The current release line.</summary>
        Standard = 1,

        /// <summary>A compatibility line.</summary>
        Legacy = 2
    }

    /// <summary>
    /// How an engine's configuration reaches it.
    /// </summary>
    public enum ConfigDelivery
    {
        /// <summary>Placeholder; never a valid delivery method.</summary>
        Unknown = 0,

        /// <summary>Configuration is written to the engine's standard input.</summary>
        StandardInput = 1,

        /// <summary>Configuration is written to a temporary file the engine reads at start.</summary>
        TemporaryFile = 2
    }

    /// <summary>
    /// How the engine's process is stopped once the service has finished with it.
    /// </summary>
    public enum EngineStopStrategy
    {
        /// <summary>Placeholder; never a valid strategy.</summary>
        Unknown = 0,

        /// <summary>The process is stopped by termination.</summary>
        Terminate = 1,

        /// <summary>The engine exits on its own if its standard input is closed.</summary>
        CloseStandardInput = 2
    }

    /// <summary>
    /// How far a recorded engine capability can be trusted.
    /// </summary>
    public enum CapabilityConfidence
    {
        /// <summary>Not confirmed in any way.</summary>
        Unverified = 0,

        /// <summary>Taken from the engine's documentation.</summary>
        Documented = 1,

        /// <summary>Observed against a real engine build.</summary>
        Measured = 2
    }

    /// <summary>
    /// Whether weaker ciphers may be accepted when evaluating a plan.
    /// </summary>
    public enum CompatibilityPolicy
    {
        /// <summary>Only secure configurations are accepted.</summary>
        SecureOnly = 0,

        /// <summary>Weak ciphers are accepted as well.</summary>
        AllowWeakCiphers = 1
    }

    /// <summary>
    /// The outcome of checking a plan against an engine's capabilities.
    /// </summary>
    public enum EngineCompatibilityVerdict
    {
        /// <summary>Placeholder; never a valid verdict.</summary>
        Unknown = 0,

        /// <summary>The engine carries the plan.</summary>
        Supported = 1,

        /// <summary>The engine carries the plan only under the compatibility policy.</summary>
        SupportedUnderCompatibilityPolicy = 2,

        /// <summary>The plan is refused by policy.</summary>
        RefusedByPolicy = 3,

        /// <summary>The engine does not implement the protocol.</summary>
        ProtocolNotImplemented = 4,

        /// <summary>The engine does not implement the transport.</summary>
        TransportNotImplemented = 5,

        /// <summary>The engine does not implement the security layer.</summary>
        SecurityNotImplemented = 6,

        /// <summary>The engine does not implement the cipher.</summary>
        CipherNotImplemented = 7,

        /// <summary>The capability has not been measured.</summary>
        Unmeasured = 8,

        /// <summary>The engine carries the plan only with a component it does not ship itself.</summary>
        RequiresExternalComponent = 9
    }

    /// <summary>
    /// How a Shadowsocks encryption method is classified.
    /// </summary>
    public enum ShadowsocksMethodClass
    {
        /// <summary>Not classified.</summary>
        Unknown = 0,

        /// <summary>A secure AEAD method.</summary>
        SecureAead = 1,

        /// <summary>An older method.</summary>
        Legacy = 2,

        /// <summary>No encryption.</summary>
        NoEncryption = 3,

        /// <summary>A method that is not supported.</summary>
        Unsupported = 4
    }
}
