using System;
using System.Collections.Generic;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;

namespace Brinoto.Service.Connection;

/// <summary>What to do about a failed or dropped connection.</summary>
public enum ReconnectDecision
{
	/// <summary>Try again once the backoff delay has passed.</summary>
	Retry,

	/// <summary>There is no network; wait for one to appear, or for the delay, whichever comes first.</summary>
	WaitForNetwork,

	/// <summary>Too many attempts inside the budget window; stop and cool down.</summary>
	StopBudgetExhausted,

	/// <summary>The person cancelled; stop.</summary>
	StopCancelled,

	/// <summary>Trying again on its own cannot help; the person has to act.</summary>
	UserActionRequired,
}

/// <summary>One answer from <see cref="ReconnectPolicy.Decide"/>.</summary>
public sealed class ReconnectVerdict
{
	public ReconnectVerdict(ReconnectDecision decision, TimeSpan delay, int attempt, int limit)
	{
		Decision = decision;
		Delay = delay;
		Attempt = attempt;
		Limit = limit;
	}

	public ReconnectDecision Decision { get; private set; }

	/// <summary>How long to wait before the next attempt; zero when nothing is scheduled.</summary>
	public TimeSpan Delay { get; private set; }

	/// <summary>The sequence number of the attempt this verdict is about.</summary>
	public int Attempt { get; private set; }

	/// <summary>The most attempts the budget window allows.</summary>
	public int Limit { get; private set; }
}

/// <summary>
/// The attempts spent inside a rolling window, and the cooldown that follows a spent budget,
/// both measured on the monotonic clock.
/// </summary>
public sealed class ReconnectBudget
{
	private readonly IMonotonicClock _clock;
	private readonly object _gate = new object();
	private readonly List<TimeSpan> _attempts = new List<TimeSpan>();
	private TimeSpan? _cooldownEnds;

	public ReconnectBudget(IMonotonicClock clock)
	{
		if (clock == null)
		{
			throw new ArgumentNullException(nameof(clock));
		}

		_clock = clock;
	}

	/// <summary>Charges one attempt now, dropping the ones older than the window.</summary>
	public void RecordAttempt(TimeSpan window)
	{
		lock (_gate)
		{
			Prune(window);
			_attempts.Add(_clock.Elapsed);
		}
	}

	/// <summary>How many attempts were charged inside the window that ends now.</summary>
	public int AttemptsWithin(TimeSpan window)
	{
		lock (_gate)
		{
			Prune(window);
			return _attempts.Count;
		}
	}

	/// <summary>
	/// Starts a cooldown. The attempts charged so far are forgotten, so the burst after the
	/// cooldown starts from a full budget.
	/// </summary>
	public void BeginCooldown(TimeSpan cooldown)
	{
		lock (_gate)
		{
			_attempts.Clear();
			_cooldownEnds = _clock.Elapsed + cooldown;
		}
	}

	/// <summary>True until the cooldown started by <see cref="BeginCooldown"/> has passed.</summary>
	public bool IsCoolingDown
	{
		get
		{
			lock (_gate)
			{
				return _cooldownEnds.HasValue && _clock.Elapsed < _cooldownEnds.Value;
			}
		}
	}

	public void Reset()
	{
		lock (_gate)
		{
			_attempts.Clear();
			_cooldownEnds = null;
		}
	}

	private void Prune(TimeSpan window)
	{
		TimeSpan now = _clock.Elapsed;
		_attempts.RemoveAll(at => now - at > window);
	}
}

/// <summary>
/// How automatic reconnecting is bounded: a number of attempts inside a rolling window, a
/// backoff that doubles between them, and a cooldown once the window's budget is spent.
/// </summary>
public sealed class ReconnectPolicy
{
	public ReconnectPolicy()
	{
		MaximumAttempts = 5;
		BudgetWindow = TimeSpan.FromMinutes(10);
		Cooldown = TimeSpan.FromMinutes(5);
		InitialDelay = TimeSpan.FromSeconds(2);
		MaximumDelay = TimeSpan.FromSeconds(60);
	}

	/// <summary>The most attempts inside one budget window.</summary>
	public int MaximumAttempts { get; set; }

	/// <summary>How far back attempts count against the budget.</summary>
	public TimeSpan BudgetWindow { get; set; }

	/// <summary>How long nothing is tried once the budget is spent.</summary>
	public TimeSpan Cooldown { get; set; }

	/// <summary>The delay before the first attempt; each later one doubles it.</summary>
	public TimeSpan InitialDelay { get; set; }

	/// <summary>The longest delay between attempts, and how long a wait for a network lasts before it looks again.</summary>
	public TimeSpan MaximumDelay { get; set; }

	/// <summary>A compact, fast profile for tests.</summary>
	public static ReconnectPolicy CreateForTests()
	{
		return new ReconnectPolicy
		{
			MaximumAttempts = 3,
			BudgetWindow = TimeSpan.FromSeconds(30),
			Cooldown = TimeSpan.FromSeconds(10),
			InitialDelay = TimeSpan.FromMilliseconds(50),
			MaximumDelay = TimeSpan.FromMilliseconds(400),
		};
	}

	/// <summary>
	/// Decides what to do about a failure. Nothing here changes the budget; the caller charges
	/// it when it acts on a <see cref="ReconnectDecision.Retry"/>.
	/// </summary>
	/// <param name="failure">What went wrong.</param>
	/// <param name="budget">The attempts already spent.</param>
	/// <param name="networkAvailable">Whether any network is up.</param>
	/// <param name="cancelled">Whether the person has cancelled reconnecting.</param>
	/// <param name="jitter0to1">A random number in [0, 1] spreading the delay over ±20%.</param>
	/// <param name="established">
	/// True once the connection this is about has come up; a connection that never came up is
	/// not retried on its own, because the person who asked for it is there to see why.
	/// </param>
	public ReconnectVerdict Decide(ErrorCode failure, ReconnectBudget budget, bool networkAvailable, bool cancelled, double jitter0to1, bool established)
	{
		int spent = budget.AttemptsWithin(BudgetWindow);
		if (cancelled)
		{
			return new ReconnectVerdict(ReconnectDecision.StopCancelled, TimeSpan.Zero, spent, MaximumAttempts);
		}

		if (!established || !FailureClassifier.Classify(failure).MayReconnect)
		{
			return new ReconnectVerdict(ReconnectDecision.UserActionRequired, TimeSpan.Zero, spent, MaximumAttempts);
		}

		if (budget.IsCoolingDown || spent >= MaximumAttempts)
		{
			return new ReconnectVerdict(ReconnectDecision.StopBudgetExhausted, TimeSpan.Zero, spent, MaximumAttempts);
		}

		// Waiting costs no attempt: the budget is only charged for attempts that are made.
		if (!networkAvailable)
		{
			return new ReconnectVerdict(ReconnectDecision.WaitForNetwork, MaximumDelay, spent + 1, MaximumAttempts);
		}

		return new ReconnectVerdict(ReconnectDecision.Retry, Backoff(spent, jitter0to1), spent + 1, MaximumAttempts);
	}

	/// <summary>The initial delay doubled once per attempt already spent, capped, then jittered.</summary>
	private TimeSpan Backoff(int spent, double jitter0to1)
	{
		double ticks = Math.Min(InitialDelay.Ticks * Math.Pow(2, spent), MaximumDelay.Ticks);
		return TimeSpan.FromTicks((long)(ticks * (0.8 + (0.4 * jitter0to1))));
	}
}
