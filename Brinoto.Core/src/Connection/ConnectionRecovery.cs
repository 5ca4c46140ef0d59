using System;
using System.Diagnostics.CodeAnalysis;

namespace Brinoto.Core.Connection
{
    /// <summary>Where a connection attempt is up to.</summary>
    public enum ConnectionPhase
    {
        /// <summary>No connection, and nothing in flight.</summary>
        Disconnected,

        /// <summary>Loading state and deciding what to do.</summary>
        Preparing,

        /// <summary>Checking the engine, profile and platform will all hold.</summary>
        Preflighting,

        /// <summary>The engine process is being started.</summary>
        StartingEngine,

        /// <summary>Waiting for the engine to come up and for its local surface to verify ready.</summary>
        WaitingForEngine,

        /// <summary>The host is being prepared for the tunnel.</summary>
        PreparingNetwork,

        /// <summary>The tunnel interface is being created or opened.</summary>
        StartingTunnel,

        /// <summary>Addresses and routes are being applied.</summary>
        ConfiguringRoutes,

        /// <summary>DNS is being diverted and verified.</summary>
        ConfiguringDns,

        /// <summary>Verifying that the connection actually works end to end.</summary>
        Verifying,

        /// <summary>Connected, with everything the invariant needs.</summary>
        Connected,

        /// <summary>Connected, but something is impaired and the user is shown why.</summary>
        Degraded,

        /// <summary>Establishing a fresh connection after an unexpected loss.</summary>
        Reconnecting,

        /// <summary>Tearing down in order.</summary>
        Disconnecting,

        /// <summary>Unwinding what a failed attempt left behind, before anything else.</summary>
        Recovering,

        /// <summary>Something was supposed to be restored and could not be proved restored.</summary>
        RecoveryRequired,

        /// <summary>The last attempt failed.</summary>
        Failed
    }

    /// <summary>What a connection test reaches, from the profile's <c>testTarget</c> integer.</summary>
    /// <remarks>
    /// The profile codec hands the service the raw integer, stored unchecked from a file a
    /// user can edit: a value outside this list selects no case in the test's switch, the
    /// test's request is never made, and the connection then reports healthy - Connected -
    /// after zero probes, with IPv6 verification reading barely tested. A test that loses
    /// track of what it probed must not certify the connection; this module resolves the
    /// integer through the Enum's defined values and refuses an undefined one by name.
    /// </remarks>
    [SuppressMessage("Naming", "CA1720:Identifier contains type name",
        Justification = "Stored as an integer, so the names are the provider's.")]
    public enum TestTarget
    {
        /// <summary>Google's generate_204 check.</summary>
        Google,

        /// <summary>The Cloudflare connectivity check.</summary>
        Cloudflare,

        /// <summary>Microsoft's connectivity check.</summary>
        Microsoft,

        /// <summary>Apple's hotspot check.</summary>
        Apple,

        /// <summary>GitHub's reachability check.</summary>
        GitHub,

        /// <summary>Telegram, which is often the thing actually being tested.</summary>
        Telegram,

        /// <summary>A caller-supplied URL, validated before it is probed.</summary>
        Custom
    }
}
