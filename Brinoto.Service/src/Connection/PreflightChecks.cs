using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Brinoto.Core.Compatibility;
using Brinoto.Core.Errors;
using Brinoto.Core.Network;
using Brinoto.Core.Profiles;
using Brinoto.Diagnostics.Logging;
using Brinoto.Engines;
using Brinoto.Platform;
using Brinoto.Platform.Network;
using Brinoto.Service.Network;

namespace Brinoto.Service.Connection;

/// <summary>One gate the run must clear before it may change this machine.</summary>
/// <remarks>
/// A check is the unit of evidence a report carries. Keeping each one - rather than one
/// boolean - lets the UI and the diagnostics bundle say exactly which gate refused and
/// why, which is the difference between a fixable failure and an opaque one.
/// </remarks>
public sealed class PreflightCheck
{
	public PreflightCheck(string name, bool passed, ErrorCode code, string detail)
	{
		Name = name;
		Passed = passed;
		Code = code;
		// A null detail becomes an empty string, so the report's Detail never hands out null.
		Detail = detail ?? string.Empty;
	}

	/// <summary>Which gate this is, for example <c>operatingSystem</c> or <c>defaultRoute</c>.</summary>
	public string Name { get; private set; }

	/// <summary>True when the gate let the run continue.</summary>
	public bool Passed { get; private set; }

	/// <summary>The failure raised when <see cref="Passed"/> is false; <see cref="ErrorCode.None"/> otherwise.</summary>
	public ErrorCode Code { get; private set; }

	/// <summary>A short, non-secret explanation written for the operator.</summary>
	public string Detail { get; private set; }

	/// <summary>Whether a failed check is merely a warning rather than a blocker.</summary>
	public bool IsAdvisory { get; set; }
}

/// <summary>
/// Everything a run learned about its environment before changing it.
/// </summary>
public sealed class PreflightReport
{
	private readonly List<PreflightCheck> _checks = new List<PreflightCheck>();

	/// <summary>Every gate, in the order it ran.</summary>
	public IList<PreflightCheck> Checks
	{
		// Callers get a read-only view; only Add, which is internal, may change the list.
		get { return new ReadOnlyCollection<PreflightCheck>(_checks); }
	}

	/// <summary>
	/// Stays an empty list until the server lookup returns, and stays empty when that lookup
	/// throws.
	/// </summary>
	public IList<NetworkAddress> ServerAddresses { get; internal set; } = new List<NetworkAddress>();

	/// <summary>The network arrangement that was read, or null when reading it failed.</summary>
	public NetworkUnderlay? Underlay { get; internal set; }

	/// <summary>True when every gate that is not advisory passed.</summary>
	public bool CanProceed
	{
		get
		{
			// A failed check marked advisory never blocks, and an empty report can proceed.
			for (int i = 0; i < _checks.Count; i++)
			{
				if (!_checks[i].Passed && !_checks[i].IsAdvisory)
				{
					return false;
				}
			}

			return true;
		}
	}

	/// <summary>The code of the first blocking failure, or <see cref="ErrorCode.None"/>.</summary>
	public ErrorCode FailureCode
	{
		get
		{
			// Checks run in a fixed order, so the first blocking failure is the earliest gate that
			// refused, not necessarily the worst.
			for (int i = 0; i < _checks.Count; i++)
			{
				if (!_checks[i].Passed && !_checks[i].IsAdvisory)
				{
					return _checks[i].Code;
				}
			}

			return ErrorCode.None;
		}
	}

	/// <summary>The first blocking failure's detail, or an empty string.</summary>
	public string Detail
	{
		get
		{
			// This walks the list the same way as FailureCode, so the detail always belongs to the
			// same check as that code.
			for (int i = 0; i < _checks.Count; i++)
			{
				if (!_checks[i].Passed && !_checks[i].IsAdvisory)
				{
					return _checks[i].Detail;
				}
			}

			return string.Empty;
		}
	}

	internal void Add(PreflightCheck check)
	{
		_checks.Add(check);
	}
}

/// <summary>
/// Runs the examination that must pass before Brinoto changes this machine.
/// </summary>
/// <remarks>
/// This is a read-only exercise: it reads the network arrangement, looks up the server,
/// checks the profile against the selected engine, and confirms the journal is usable -
/// and it changes none of it.
///
/// Each gate's failure is recorded on the report rather than raised.
/// </remarks>
public sealed class PreflightCoordinator
{
	private readonly IUnderlayReader _underlay;
	private readonly BootstrapResolver _resolver;
	private readonly NetworkTransactionCoordinator? _coordinator;
	private readonly IOsInformation? _os;
	private readonly ConnectionOptions _options;
	private readonly Logger _log;

	public PreflightCoordinator(
		IUnderlayReader underlay,
		BootstrapResolver resolver,
		NetworkTransactionCoordinator? coordinator,
		IOsInformation? os,
		ConnectionOptions options,
		Logger log)
	{
		if (underlay == null)
		{
			throw new ArgumentNullException(nameof(underlay));
		}

		if (log == null)
		{
			throw new ArgumentNullException(nameof(log));
		}

		_underlay = underlay;
		// A missing resolver or options falls back to defaults; only the underlay reader and
		// logger are required.
		_resolver = resolver ?? new BootstrapResolver();
		_coordinator = coordinator;
		_os = os;
		_options = options ?? new ConnectionOptions();
		_log = log.ForCategory("preflight");
	}

	/// <summary>
	/// Runs every gate and reports what was learned.
	/// </summary>
	public async Task<PreflightReport> RunAsync(
		Profile profile,
		IProxyEngine? engine,
		CompatibilityPolicy policy,
		CancellationToken cancellationToken)
	{
		if (profile == null)
		{
			throw new ArgumentNullException(nameof(profile));
		}

		PreflightReport report = new PreflightReport();

		// Each gate adds its own checks and none stops the run, so the report lists every refusal
		// at once rather than only the first.
		CheckOperatingSystem(report);
		CheckJournal(report);
		CheckProfileAgainstEngine(report, profile, engine, policy);

		NetworkUnderlay? underlay = CheckNetwork(report);
		report.Underlay = underlay;
		CheckForStaleAdapters(report, underlay);

		// The server lookup runs even when earlier gates already failed, so the report still
		// carries the addresses and timing.
		await CheckServerAddressAsync(report, profile, cancellationToken).ConfigureAwait(false);

		// Resolver policy needs the arrangement that was read; when reading failed, this gate is
		// left out.
		if (underlay != null)
		{
			CheckResolvers(report, underlay);
		}

		_log.Information(
			"Preflight finished",
			new LogField("passed", report.CanProceed),
			new LogField("checks", report.Checks.Count),
			new LogField("code", report.FailureCode));

		return report;
	}

	private void CheckOperatingSystem(PreflightReport report)
	{
		if (_os == null)
		{
			// With no OS source the gate records a pass rather than a failure, so a missing source
			// never blocks a run.
			report.Add(new PreflightCheck("operatingSystem", passed: true, code: ErrorCode.None, detail: "Not examined in this run."));
			return;
		}

		try
		{
			OsTier tier = _os.Version.Tier;
			bool supported = tier != OsTier.Unsupported;
			report.Add(new PreflightCheck(
				"operatingSystem",
				passed: supported,
				code: supported ? ErrorCode.None : ErrorCode.UnsupportedOperatingSystem,
				detail: "Tier " + tier.ToString()));
		}
		catch (OperationCanceledException)
		{
			// Cancellation must reach the caller; every other failure below becomes a check.
			throw;
		}
		catch (Exception ex)
		{
			// An unreadable version is recorded as an advisory pass, so it warns the operator but
			// never blocks.
			report.Add(new PreflightCheck(
				"operatingSystem",
				passed: true,
				code: ErrorCode.None,
				detail: "Could not be read: " + ex.Message) { IsAdvisory = true });
		}
	}

	private void CheckJournal(PreflightReport report)
	{
		if (_coordinator == null)
		{
			// Without a journal a network change could not be undone, so this blocks rather than
			// warns.
			report.Add(new PreflightCheck(
				"journal",
				passed: false,
				code: ErrorCode.JournalPersistFailed,
				detail: "This run has no network state journal, so no network change may be made."));
			return;
		}

		report.Add(new PreflightCheck("journal", passed: true, code: ErrorCode.None, detail: "Available."));

		// The code is always RecoveryFailed; because only failed checks are read for a code, that
		// is harmless while Passed is true.
		report.Add(new PreflightCheck(
			"pendingRecovery",
			passed: _coordinator.RecoveryComplete,
			code: ErrorCode.RecoveryFailed,
			detail: "Startup recovery has not finished, so nothing may be laid on top of it."));

		ErrorCode blocked = _coordinator.BlockedBy;
		report.Add(new PreflightCheck(
			"activeTransaction",
			passed: blocked == ErrorCode.None,
			code: blocked == ErrorCode.None ? ErrorCode.None : blocked,
			detail: "Network changes are blocked until recovery clears it."));
	}

	private static void CheckProfileAgainstEngine(
		PreflightReport report,
		Profile profile,
		IProxyEngine? engine,
		CompatibilityPolicy policy)
	{
		if (engine == null)
		{
			report.Add(new PreflightCheck("engine", passed: false, code: ErrorCode.UnsupportedProfileForEngine, detail: "No engine is available."));
			return;
		}

		// The inbound settings here exist only to build a plan the engine can evaluate; nothing is
		// started on that port.
		ConnectionPlan plan = new ConnectionPlan(profile, new LocalInboundSettings(1080, true), policy);
		EngineCompatibilityResult verdict = engine.Evaluate(plan);
		report.Add(new PreflightCheck(
			"profile",
			passed: verdict.IsUsable,
			code: verdict.IsUsable ? ErrorCode.None : ErrorCode.UnsupportedProfileForEngine,
			detail: verdict.Verdict.ToString() + ": " + verdict.TechnicalDetail));
	}

	private NetworkUnderlay? CheckNetwork(PreflightReport report)
	{
		NetworkUnderlay underlay;
		try
		{
			underlay = _underlay.Read();
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception ex)
		{
			report.Add(new PreflightCheck(
				"networkArrangement",
				passed: false,
				code: ErrorCode.UnderlayReadFailed,
				detail: "This computer's network arrangement could not be read: " + ex.Message));
			return null;
		}

		report.Add(new PreflightCheck("networkArrangement", passed: true, code: ErrorCode.None, detail: "Read."));

		// Only an IPv4 default route is looked for, so an IPv6-only machine fails this gate.
		UnderlayDefaultRoute? route = underlay.PreferredDefaultRoute(AddressFamily.Ipv4);
		report.Add(new PreflightCheck(
			"defaultRoute",
			passed: route != null,
			code: ErrorCode.DefaultRouteNotFound,
			detail: "This computer has no route to the internet, so there is nothing to tunnel over."));

		if (route != null)
		{
			// An outbound interface that cannot be found is taken as not foreign, so only a
			// positive detection blocks.
			UnderlayInterface? outbound = underlay.Find(route.InterfaceId);
			report.Add(new PreflightCheck(
				"foreignTunnel",
				passed: outbound == null || !outbound.IsForeignTunnel,
				code: ErrorCode.ForeignTunnelDetected,
				detail: "Another VPN or tunnel program is carrying this computer's traffic."));
		}

		return underlay;
	}

	private static void CheckForStaleAdapters(PreflightReport report, NetworkUnderlay? underlay)
	{
		if (underlay == null)
		{
			return;
		}

		// Any adapter already carrying the tunnel's own name counts, because a run at this stage
		// has not yet created one.
		int stale = 0;
		foreach (UnderlayInterface adapter in underlay.Interfaces)
		{
			if (adapter.IsBrinotoTunnel)
			{
				stale++;
			}
		}

		report.Add(new PreflightCheck(
			"staleAdapter",
			passed: stale == 0,
			code: ErrorCode.StaleAdapterExists,
			detail: "An adapter carrying the Brinoto name already exists, and this run did not create it."));
	}

	private async Task CheckServerAddressAsync(PreflightReport report, Profile profile, CancellationToken cancellationToken)
	{
		// The timer is stopped only on success, because the elapsed time is reported only in the
		// success detail.
		Stopwatch timer = Stopwatch.StartNew();
		BootstrapResolution resolution;
		try
		{
			resolution = await _resolver.ResolveAsync(
				profile.Endpoint.Host,
				_options.Timeouts.EndpointResolution,
				cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception ex)
		{
			report.Add(new PreflightCheck(
				"serverAddress",
				passed: false,
				code: ErrorCode.EndpointResolutionFailed,
				detail: "The server's address could not be looked up: " + ex.Message));
			return;
		}

		timer.Stop();
		report.Add(new PreflightCheck(
			"serverAddress",
			passed: resolution.Succeeded,
			code: ErrorCode.EndpointResolutionFailed,
			detail: string.Format(CultureInfo.InvariantCulture, "{0} address(es), {1}ms, literal={2}", resolution.Addresses.Count, (int)timer.ElapsedMilliseconds, resolution.WasLiteral ? "yes" : "no")));
		// This is set even when resolution did not succeed, so the addresses always match the
		// recorded check.
		report.ServerAddresses = resolution.Addresses;
	}

	private void CheckResolvers(PreflightReport report, NetworkUnderlay underlay)
	{
		UnderlayDefaultRoute? route = underlay.PreferredDefaultRoute(AddressFamily.Ipv4);
		if (route == null)
		{
			return;
		}

		// The server address is passed as null because this gate only asks whether the DNS
		// preference could be kept, before any server route exists.
		DnsDecision decision = ResolverPolicy.Decide(
			_options.DnsPreference.Current,
			underlay,
			route.InterfaceId,
			serverAddress: null);
		report.Add(new PreflightCheck(
			"resolvers",
			passed: decision.Resolution != DnsResolution.Refused,
			code: ErrorCode.DnsPolicyUnsafe,
			detail: decision.Resolution.ToString()));
	}
}
