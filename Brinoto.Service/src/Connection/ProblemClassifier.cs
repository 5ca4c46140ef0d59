using Brinoto.Core.Connection;
using Brinoto.Core.Errors;

namespace Brinoto.Service.Connection;

/// <summary>
/// The most likely cause of a failed connection, in the person's terms.
/// </summary>
/// <remarks>
/// Sent as a number and read as the contract's ConnectionProblem, so each member keeps that
/// enum's number.
/// </remarks>
public enum ProblemKind
{
	/// <summary>No likelier cause was found.</summary>
	None = 0,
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

/// <summary>
/// Turns what is known about a failure into the cause the person is shown.
/// </summary>
/// <remarks>
/// A code that names its cause decides alone. A failure on the way to the server or through it
/// is weighed with the rest of the evidence: whether the server answered a direct check, whether
/// traffic had crossed the proxy, and the standing of the account.
/// </remarks>
public static class ProblemClassifier
{
	public static ProblemKind Classify(FailureEvidence evidence)
	{
		if (evidence == null)
		{
			return ProblemKind.None;
		}

		switch (evidence.Code)
		{
			case ErrorCode.None:
			case ErrorCode.OperationCancelled:
				return ProblemKind.None;

			case ErrorCode.ForeignTunnelDetected:
				return ProblemKind.OtherVpnInTheWay;

			case ErrorCode.DefaultRouteNotFound:
			case ErrorCode.NoDefaultRoute:
			case ErrorCode.UnderlayUnavailable:
				return ProblemKind.NoInternet;

			case ErrorCode.EndpointResolutionFailed:
			case ErrorCode.BootstrapResolutionFailed:
			case ErrorCode.NameResolutionFailed:
				return ProblemKind.ServerNameNotFound;

			case ErrorCode.StaleAdapterExists:
			case ErrorCode.TunnelAdapterNameConflict:
			case ErrorCode.TunnelFailed:
			case ErrorCode.TunnelLost:
			case ErrorCode.TunnelReadinessTimedOut:
			case ErrorCode.RequiredInterfaceUnavailable:
			case ErrorCode.RouteVerificationFailed:
			case ErrorCode.ServerBypassFailed:
			case ErrorCode.ServerRouteLoop:
			case ErrorCode.PropagationTimeout:
			case ErrorCode.NetVerificationFailed:
			case ErrorCode.NetworkTransactionFailed:
			case ErrorCode.NetworkOperationFailed:
				return ProblemKind.AdapterOrRouteProblem;

			case ErrorCode.ElevationRequired:
			case ErrorCode.NetworkApplyRejected:
			case ErrorCode.ResolverApplyRejected:
			case ErrorCode.NetworkMutationImpossible:
			case ErrorCode.NetworkMutationUnavailable:
			case ErrorCode.NetworkMutationUnsupported:
			case ErrorCode.NetProviderUnsupported:
			case ErrorCode.NetworkConflict:
			case ErrorCode.TransactionConflict:
			case ErrorCode.RecoveryBlocked:
			case ErrorCode.NetRecoveryUnresolved:
			case ErrorCode.NetworkRecoveryRequired:
				return ProblemKind.NetworkSettingsBlocked;

			case ErrorCode.EngineBinaryMissing:
			case ErrorCode.EngineBinaryCorrupt:
			case ErrorCode.EngineConfigurationInvalid:
			case ErrorCode.EngineCrashLoop:
			case ErrorCode.EngineCrashed:
			case ErrorCode.EngineExitedEarly:
			case ErrorCode.EngineForcedKill:
			case ErrorCode.EngineLost:
			case ErrorCode.EngineStartFailed:
			case ErrorCode.EngineStartTimeout:
			case ErrorCode.EngineReadinessTimeout:
			case ErrorCode.LocalProxyNotReady:
			case ErrorCode.PortAllocationFailed:
			case ErrorCode.ProtocolEngineUnusable:
			case ErrorCode.TunnelEngineMissing:
			case ErrorCode.TunnelEngineCrashed:
			case ErrorCode.RuntimeFileMissing:
				return ProblemKind.ConnectionProgramFailed;
		}

		if (BenefitsFromServerProbe(evidence.Code))
		{
			return ClassifyServerPath(evidence);
		}

		// A code that names no cause of its own is placed by where the attempt stopped.
		switch (evidence.Stage)
		{
			case ConnectionPhase.StartingEngine:
			case ConnectionPhase.WaitingForEngine:
				return ProblemKind.ConnectionProgramFailed;

			case ConnectionPhase.PreparingNetwork:
			case ConnectionPhase.StartingTunnel:
			case ConnectionPhase.ConfiguringRoutes:
			case ConnectionPhase.ConfiguringDns:
				return ProblemKind.AdapterOrRouteProblem;

			case ConnectionPhase.Verifying:
				return ClassifyServerPath(evidence);

			default:
				return ProblemKind.None;
		}
	}

	/// <summary>
	/// True for failures on the way to the server or through it, where a direct check of the
	/// server tells the person more than the code does.
	/// </summary>
	public static bool BenefitsFromServerProbe(ErrorCode code)
	{
		switch (code)
		{
			case ErrorCode.ServerUnreachable:
			case ErrorCode.FirstHopNotReachable:
			case ErrorCode.ConnectionRefused:
			case ErrorCode.ConnectionReset:
			case ErrorCode.ConnectionFailed:
			case ErrorCode.ConnectionDropped:
			case ErrorCode.TlsHandshakeFailed:
			case ErrorCode.ConnectivityVerificationFailed:
			case ErrorCode.ConnectedInvariantViolated:
			case ErrorCode.DnsVerificationFailed:
			case ErrorCode.ResolverSelectionFailed:
			case ErrorCode.ResolverUnreachable:
				return true;

			default:
				return false;
		}
	}

	private static ProblemKind ClassifyServerPath(FailureEvidence evidence)
	{
		// What the direct check saw outranks the code: it was asked after the tunnel was gone,
		// over the plain network.
		switch (evidence.ServerProbe)
		{
			case ServerProbeOutcome.FailedUnreachable:
				return ProblemKind.ServerUnreachable;

			case ServerProbeOutcome.FailedConnectionRefused:
				return ProblemKind.ServerPortClosed;
		}

		// The server is there, or may be. An account that has run out explains a server that
		// takes the connection and carries nothing.
		ProblemKind standing = FromStanding(evidence.Subscription);
		if (standing != ProblemKind.None)
		{
			return standing;
		}

		// Traffic that crossed the proxy shows the server relays; what failed lies beyond it.
		if (evidence.ProxyCarriedTraffic == true)
		{
			return ProblemKind.NoInternetThroughTunnel;
		}

		if (evidence.ServerProbe == ServerProbeOutcome.Reachable)
		{
			return ProblemKind.ServerRefusedTraffic;
		}

		// The check was not made or did not finish, so the code is all there is.
		switch (evidence.Code)
		{
			case ErrorCode.ServerUnreachable:
			case ErrorCode.FirstHopNotReachable:
				return ProblemKind.ServerUnreachable;

			case ErrorCode.ConnectionRefused:
				return ProblemKind.ServerPortClosed;

			case ErrorCode.ConnectionReset:
			case ErrorCode.TlsHandshakeFailed:
				return ProblemKind.ServerRefusedTraffic;

			default:
				return ProblemKind.None;
		}
	}

	private static ProblemKind FromStanding(SubscriptionStanding standing)
	{
		switch (standing)
		{
			case SubscriptionStanding.Expired:
				return ProblemKind.AccountExpired;

			case SubscriptionStanding.QuotaExhausted:
				return ProblemKind.QuotaExhausted;

			default:
				return ProblemKind.None;
		}
	}
}
