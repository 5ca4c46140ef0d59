using System;

namespace Brinoto.Service.Connection;

/// <summary>
/// The bounds put on each step of bringing a connection up, keeping it, and taking it down.
/// </summary>
public sealed class ConnectionTimeouts
{
	public ConnectionTimeouts()
	{
		AdapterRemoval = TimeSpan.FromSeconds(10);
		AdapterRemovalPollInterval = TimeSpan.FromMilliseconds(250);
		Disconnect = TimeSpan.FromSeconds(30);
		EndpointResolution = TimeSpan.FromSeconds(10);
		HealthCheckInterval = TimeSpan.FromSeconds(10);
		HealthProbe = TimeSpan.FromSeconds(5);
		LatencyRefreshInterval = TimeSpan.FromSeconds(60);
		LocalProxyPollInterval = TimeSpan.FromMilliseconds(250);
		LocalProxyReadiness = TimeSpan.FromSeconds(5);
		NetworkChangeDebounce = TimeSpan.FromSeconds(2);
		OwnNetworkChangeSettling = TimeSpan.FromSeconds(5);
		ResolverSetup = TimeSpan.FromSeconds(2);
		ResolverResponse = TimeSpan.FromSeconds(2);
		// One attempt is the setup and the answer together, so the selection budget is counted
		// in whole attempts.
		ResolverAttempt = TimeSpan.FromSeconds(4);
		ResolverSelection = TimeSpan.FromSeconds(15);
		ShutdownBudget = TimeSpan.FromSeconds(20);
		TunnelReadiness = TimeSpan.FromSeconds(15);
		TunnelReadinessPollInterval = TimeSpan.FromMilliseconds(250);
		TunnelStop = TimeSpan.FromSeconds(5);
	}

	/// <summary>How long a teardown waits for the tunnel adapter to disappear.</summary>
	public TimeSpan AdapterRemoval { get; set; }

	/// <summary>How often the adapter list is read while waiting for the adapter to go.</summary>
	public TimeSpan AdapterRemovalPollInterval { get; set; }

	/// <summary>How long a change waits for the operation already running to finish.</summary>
	public TimeSpan Disconnect { get; set; }

	/// <summary>How long the server's name may take to resolve before the run starts.</summary>
	public TimeSpan EndpointResolution { get; set; }

	/// <summary>The interval between health passes over a live connection.</summary>
	public TimeSpan HealthCheckInterval { get; set; }

	/// <summary>The bound on one latency measurement to the server.</summary>
	public TimeSpan HealthProbe { get; set; }

	/// <summary>How often the server latency is measured again; zero or less measures once only.</summary>
	public TimeSpan LatencyRefreshInterval { get; set; }

	/// <summary>The bound on each check of the engine's local listener, and the pause between checks.</summary>
	public TimeSpan LocalProxyPollInterval { get; set; }

	/// <summary>How long the engine's local listener has to start accepting connections.</summary>
	public TimeSpan LocalProxyReadiness { get; set; }

	/// <summary>How long network change notifications are gathered into one.</summary>
	public TimeSpan NetworkChangeDebounce { get; set; }

	/// <summary>How long after Brinoto's own network change a reported change is taken as its echo.</summary>
	public TimeSpan OwnNetworkChangeSettling { get; set; }

	/// <summary>The whole of one question to one name server: setting up the path and waiting for the answer.</summary>
	public TimeSpan ResolverAttempt { get; set; }

	/// <summary>How long a name server has to answer once the question is sent.</summary>
	public TimeSpan ResolverResponse { get; set; }

	/// <summary>How long choosing a name server may take in all.</summary>
	public TimeSpan ResolverSelection { get; set; }

	/// <summary>How long the path to a name server through the engine may take to set up.</summary>
	public TimeSpan ResolverSetup { get; set; }

	/// <summary>How long a shutdown waits for the connection to be torn down.</summary>
	public TimeSpan ShutdownBudget { get; set; }

	/// <summary>How long the tunnel adapter has to appear and come up.</summary>
	public TimeSpan TunnelReadiness { get; set; }

	/// <summary>How often the adapter list is read while waiting for the tunnel adapter.</summary>
	public TimeSpan TunnelReadinessPollInterval { get; set; }

	/// <summary>How long the tunnel process has to exit once asked to stop.</summary>
	public TimeSpan TunnelStop { get; set; }

	/// <summary>Short bounds, so tests spend little time waiting.</summary>
	public static ConnectionTimeouts CreateForTests()
	{
		return new ConnectionTimeouts
		{
			AdapterRemoval = TimeSpan.FromMilliseconds(200),
			AdapterRemovalPollInterval = TimeSpan.FromMilliseconds(20),
			Disconnect = TimeSpan.FromSeconds(5),
			EndpointResolution = TimeSpan.FromSeconds(1),
			HealthCheckInterval = TimeSpan.FromMilliseconds(100),
			HealthProbe = TimeSpan.FromMilliseconds(500),
			LatencyRefreshInterval = TimeSpan.Zero,
			LocalProxyPollInterval = TimeSpan.FromMilliseconds(20),
			LocalProxyReadiness = TimeSpan.FromMilliseconds(500),
			NetworkChangeDebounce = TimeSpan.FromMilliseconds(50),
			OwnNetworkChangeSettling = TimeSpan.FromMilliseconds(200),
			ResolverSetup = TimeSpan.FromMilliseconds(200),
			ResolverResponse = TimeSpan.FromMilliseconds(200),
			ResolverAttempt = TimeSpan.FromMilliseconds(400),
			ResolverSelection = TimeSpan.FromSeconds(2),
			ShutdownBudget = TimeSpan.FromSeconds(2),
			TunnelReadiness = TimeSpan.FromSeconds(1),
			TunnelReadinessPollInterval = TimeSpan.FromMilliseconds(20),
			TunnelStop = TimeSpan.FromMilliseconds(500),
		};
	}
}
