using Brinoto.Contracts.Messages;
using Brinoto.Core.Errors;

namespace Brinoto.Service.Connection;

/// <summary>
/// What kind of failure a code is, and whether trying again on its own can help.
/// </summary>
public sealed class FailureVerdict
{
	public FailureVerdict(FailureCategory kind, bool mayReconnect)
	{
		Kind = kind;
		MayReconnect = mayReconnect;
	}

	/// <summary>How the failure is presented.</summary>
	public FailureCategory Kind { get; private set; }

	/// <summary>True when an automatic reconnect may be spent on it.</summary>
	public bool MayReconnect { get; private set; }
}

/// <summary>
/// The one table that sorts connection failures: the status report and the reconnect policy
/// both read it, so what the person is told and what the service does cannot disagree.
/// </summary>
public static class FailureClassifier
{
	public static FailureVerdict Classify(ErrorCode code)
	{
		switch (code)
		{
			// The way to the server, the server itself, or the engines carrying the traffic: the
			// next attempt may well get through.
			case ErrorCode.ServerUnreachable:
			case ErrorCode.ConnectionFailed:
			case ErrorCode.ConnectionRefused:
			case ErrorCode.ConnectionReset:
			case ErrorCode.ConnectionDropped:
			case ErrorCode.ConnectivityVerificationFailed:
			case ErrorCode.FirstHopNotReachable:
			case ErrorCode.TlsHandshakeFailed:
			case ErrorCode.EndpointResolutionFailed:
			case ErrorCode.NameResolutionFailed:
			case ErrorCode.BootstrapResolutionFailed:
			case ErrorCode.DnsResolutionFailed:
			case ErrorCode.DnsVerificationFailed:
			case ErrorCode.ResolverSelectionFailed:
			case ErrorCode.ResolverUnreachable:
			case ErrorCode.ResolverFallbackUnavailable:
			case ErrorCode.EngineCrashed:
			case ErrorCode.EngineExitedEarly:
			case ErrorCode.EngineForcedKill:
			case ErrorCode.EngineLost:
			case ErrorCode.EngineBusy:
			case ErrorCode.EngineStartFailed:
			case ErrorCode.EngineStartTimeout:
			case ErrorCode.EngineReadinessTimeout:
			case ErrorCode.LocalProxyNotReady:
			case ErrorCode.PortAllocationFailed:
			case ErrorCode.ProtocolEngineUnusable:
			case ErrorCode.TunnelFailed:
			case ErrorCode.TunnelLost:
			case ErrorCode.TunnelEngineCrashed:
			case ErrorCode.TunnelReadinessTimedOut:
			case ErrorCode.RequiredInterfaceUnavailable:
			case ErrorCode.UnderlayUnavailable:
			case ErrorCode.UnderlayReadFailed:
			case ErrorCode.DefaultRouteNotFound:
			case ErrorCode.NoDefaultRoute:
			case ErrorCode.PropagationTimeout:
			case ErrorCode.RouteVerificationFailed:
			case ErrorCode.ServerBypassFailed:
			case ErrorCode.ConnectedInvariantViolated:
			case ErrorCode.NetVerificationFailed:
			case ErrorCode.NetworkTransactionFailed:
			case ErrorCode.NetworkOperationFailed:
			case ErrorCode.NetworkApplyRejected:
			case ErrorCode.NetworkConflict:
			case ErrorCode.NetTransactionInFlight:
			case ErrorCode.TransactionConflict:
			case ErrorCode.OperationTimedOut:
				return new FailureVerdict(FailureCategory.Retryable, true);

			// The person stopped it: it may be asked for again, but never on its own.
			case ErrorCode.OperationCancelled:
				return new FailureVerdict(FailureCategory.Retryable, false);

			// Settings were left changed, or could not be proved restored: recovery has to run
			// before anything is laid on top.
			case ErrorCode.DisconnectCleanupIncomplete:
			case ErrorCode.NetworkRecoveryRequired:
			case ErrorCode.NetworkRecoveryTimedOut:
			case ErrorCode.NetworkRestoreFailed:
			case ErrorCode.NetworkRevertFailed:
			case ErrorCode.NetworkStateDrifted:
			case ErrorCode.NetRollbackFailed:
			case ErrorCode.NetRecoveryUnresolved:
			case ErrorCode.NetOwnershipUnproven:
			case ErrorCode.RecoveryBlocked:
			case ErrorCode.RecoveryFailed:
			case ErrorCode.TransactionRecoveryRequired:
			case ErrorCode.JournalPersistFailed:
			case ErrorCode.JrnPersistenceFailed:
			case ErrorCode.JrnUnavailable:
			case ErrorCode.NetworkJournalWriteFailed:
			case ErrorCode.NetworkStateJournalUnavailable:
				return new FailureVerdict(FailureCategory.Recoverable, false);

			// Only the person can change these: rights, another VPN, a leftover adapter, a
			// profile or a setting, a missing or damaged program file, the clock.
			case ErrorCode.ElevationRequired:
			case ErrorCode.ForeignTunnelDetected:
			case ErrorCode.StaleAdapterExists:
			case ErrorCode.TunnelAdapterNameConflict:
			case ErrorCode.ProfileNotFound:
			case ErrorCode.ProfileCredentialMismatch:
			case ErrorCode.ProfileNoProxies:
			case ErrorCode.ProfileDecryptionFailed:
			case ErrorCode.InvalidProfile:
			case ErrorCode.InsecureShadowsocksMethod:
			case ErrorCode.DnsPolicyUnsafe:
			case ErrorCode.DnsPreferenceRejected:
			case ErrorCode.ResolverSupplied:
			case ErrorCode.ResolverApplyRejected:
			case ErrorCode.EngineBinaryMissing:
			case ErrorCode.EngineBinaryCorrupt:
			case ErrorCode.TunnelEngineMissing:
			case ErrorCode.RuntimeFileMissing:
			case ErrorCode.PrerequisiteMissing:
			case ErrorCode.SystemClockWrong:
			case ErrorCode.Ipv6LeakRisk:
				return new FailureVerdict(FailureCategory.UserActionRequired, false);

			// This build cannot do what was asked, however often it is asked.
			case ErrorCode.UnsupportedOperatingSystem:
			case ErrorCode.UnsupportedProfileForEngine:
			case ErrorCode.ProfileUnsupportedByEngine:
			case ErrorCode.ProfileFeatureUnsupported:
			case ErrorCode.UnsupportedByEngine:
			case ErrorCode.UnsupportedSecurity:
			case ErrorCode.UnsupportedTransport:
			case ErrorCode.UnsupportedNetworkTopology:
			case ErrorCode.UnsupportedVersion:
			case ErrorCode.NetProviderUnsupported:
			case ErrorCode.NetworkMutationUnsupported:
				return new FailureVerdict(FailureCategory.Unsupported, false);

			case ErrorCode.ConnectionDegraded:
				return new FailureVerdict(FailureCategory.Degraded, false);

			// Anything else, a crash loop and an unexpected fault among them, is not retried
			// blindly.
			default:
				return new FailureVerdict(FailureCategory.Fatal, false);
		}
	}
}
