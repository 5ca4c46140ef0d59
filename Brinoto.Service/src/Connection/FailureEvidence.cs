using Brinoto.Core.Connection;
using Brinoto.Core.Errors;

namespace Brinoto.Service.Connection;

/// <summary>
/// What is known about a failed attempt: what said no, where, and what was learned around it.
/// Filled in as the facts arrive, and read by <see cref="ProblemClassifier"/>.
/// </summary>
public sealed class FailureEvidence
{
	/// <summary>The failure the attempt ended with.</summary>
	public ErrorCode Code { get; set; }

	/// <summary>The phase the attempt was in when it failed.</summary>
	public ConnectionPhase Stage { get; set; }

	/// <summary>Whether the server answered a direct check after the failure.</summary>
	public ServerProbeOutcome ServerProbe { get; set; }

	/// <summary>True once traffic is known to have crossed the proxy; null when that is not known.</summary>
	public bool? ProxyCarriedTraffic { get; set; }

	/// <summary>The standing of the account the profile came from.</summary>
	public SubscriptionStanding Subscription { get; set; }
}
