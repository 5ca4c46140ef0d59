using Brinoto.Core.Connection;
using Brinoto.Core.Network;

namespace Brinoto.Service.Connection;

/// <summary>
/// The tuning a connection run is driven by.
/// </summary>
public sealed class ConnectionOptions
{
	public ConnectionOptions()
	{
		// Every option starts non-null, so a caller that sets nothing still gets a complete
		// profile for a run.
		Timeouts = new ConnectionTimeouts();
		Reconnect = new ReconnectPolicy();
		TunnelVerification = ConnectivityPolicy.CreateTunnelDefault();
		RecoveryVerification = ConnectivityPolicy.CreateRecoveryDefault();
		Clock = MonotonicClock.Instance;
		// Only the test profile turns this off; production runs reconnect unless an operator
		// clears it.
		AutomaticReconnect = true;
		DnsPreference = new DefaultDnsPreferenceSource();
	}

	/// <summary>Bounds applied to each connection step.</summary>
	public ConnectionTimeouts Timeouts { get; set; }

	/// <summary>How automatic reconnecting is bounded.</summary>
	public ReconnectPolicy Reconnect { get; set; }

	/// <summary>What "connected" means for a freshly brought-up tunnel.</summary>
	public ConnectivityPolicy TunnelVerification { get; set; }

	/// <summary>What "connected" means for a session kept alive across a change.</summary>
	public ConnectivityPolicy RecoveryVerification { get; set; }

	/// <summary>The monotonic clock used for backoff, cooldown, and stabilisation.</summary>
	public IMonotonicClock Clock { get; set; }

	/// <summary>
	/// Whether Brinoto reconnects on its own after an established session drops.
	/// </summary>
	/// <remarks>
	/// Defaults to <c>true</c>.
	/// </remarks>
	public bool AutomaticReconnect { get; set; }

	/// <summary>
	/// Where the operator's DNS preference (auto/override/encrypted) is read from.
	/// </summary>
	public IDnsPreferenceSource DnsPreference { get; set; }

	/// <summary>A compact, fast profile for unit and integration tests.</summary>
	public static ConnectionOptions CreateForTests()
	{
		// The two verification policies and the DNS source keep their constructor defaults here;
		// only timing, retry bounds, the clock and reconnecting are swapped for the test profile.
		return new ConnectionOptions
		{
			Timeouts = ConnectionTimeouts.CreateForTests(),
			Reconnect = ReconnectPolicy.CreateForTests(),
			Clock = new ManualClock(),
			AutomaticReconnect = false,
		};
	}
}
