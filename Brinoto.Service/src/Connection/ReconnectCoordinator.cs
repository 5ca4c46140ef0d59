using System;
using System.Threading;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;
using Brinoto.Diagnostics.Logging;

namespace Brinoto.Service.Connection;

/// <summary>Why the coordinator is about to try again.</summary>
public sealed class ReconnectDueEventArgs : EventArgs
{
	public ReconnectDueEventArgs(int attempt, int limit, bool waitingForNetwork)
	{
		Attempt = attempt;
		Limit = limit;
		WaitingForNetwork = waitingForNetwork;
	}

	/// <summary>The sequence number of this attempt.</summary>
	public int Attempt { get; private set; }

	/// <summary>The most attempts this burst allows.</summary>
	public int Limit { get; private set; }

	/// <summary>True when the wait was for a network to reappear rather than a backoff delay.</summary>
	public bool WaitingForNetwork { get; private set; }
}

/// <summary>
/// Drives automatic reconnection: when to try again, and when to stop trying.
/// </summary>
/// <remarks>
/// This owns the timing and the bookkeeping, not the attempt itself. Re-running the
/// attempt belongs to the caller, which subscribes to <see cref="Due"/> and runs its own
/// start path.
///
/// A wait ends early when a network appears while waiting for one, when the user
/// cancels, or when the coordinator is disposed.
/// </remarks>
public sealed class ReconnectCoordinator : IDisposable
{
	/// <summary>
	/// Every mutable field below is read and written only under _gate; the timer callback and
	/// public calls run on different threads.
	/// </summary>
	private readonly ReconnectPolicy _policy;
	private readonly ReconnectBudget _budget;
	private readonly Func<bool> _networkAvailable;
	private readonly Func<double> _jitter;
	private readonly Logger _log;
	private readonly object _gate = new object();

	private Timer? _timer;
	private bool _active;
	private bool _cancelled;
	private bool _exhausted;
	private bool _waitingForNetwork;
	private int _attempt;
	private int _limit;
	private DateTime _dueAtUtc;
	private bool _disposed;

	public ReconnectCoordinator(
		ReconnectPolicy policy,
		IMonotonicClock clock,
		Func<bool> networkAvailable,
		Logger log,
		Func<double> jitter = null)
	{
		if (policy == null)
		{
			throw new ArgumentNullException(nameof(policy));
		}

		if (clock == null)
		{
			throw new ArgumentNullException(nameof(clock));
		}

		if (networkAvailable == null)
		{
			throw new ArgumentNullException(nameof(networkAvailable));
		}

		if (log == null)
		{
			throw new ArgumentNullException(nameof(log));
		}

		_policy = policy;
		// The budget is built from the clock the caller supplies, so tests can drive cooldown and
		// window expiry by hand.
		_budget = new ReconnectBudget(clock);
		_networkAvailable = networkAvailable;
		_log = log.ForCategory("reconnect");
		_limit = policy.MaximumAttempts;
		Random random = new Random();
		// System.Random is not thread-safe, and Consider may run on several threads, so the
		// default jitter source locks it.
		_jitter = jitter ?? delegate()
		{
			lock (random)
			{
				return random.NextDouble();
			}
		};
	}

	/// <summary>Raised when a wait has elapsed, on a thread-pool thread, for the caller to act on.</summary>
	public event EventHandler<ReconnectDueEventArgs> Due;

	/// <summary>True while a wait is in progress.</summary>
	public bool Active
	{
		get
		{
			lock (_gate)
			{
				return _active;
			}
		}
	}

	/// <summary>True when the last decision was to stop because the budget was spent.</summary>
	public bool Exhausted
	{
		get
		{
			lock (_gate)
			{
				return _exhausted;
			}
		}
	}

	/// <summary>True when the last wait was for a network to reappear rather than a backoff delay.</summary>
	public bool WaitingForNetwork
	{
		get
		{
			lock (_gate)
			{
				return _waitingForNetwork;
			}
		}
	}

	/// <summary>The sequence number the next retry would use.</summary>
	public int Attempt
	{
		get
		{
			lock (_gate)
			{
				return _attempt;
			}
		}
	}

	/// <summary>The most attempts the current burst allows.</summary>
	public int Limit
	{
		get
		{
			lock (_gate)
			{
				return _limit;
			}
		}
	}

	/// <summary>How long until the next retry is due; zero when not waiting.</summary>
	public TimeSpan TimeUntilNextAttempt
	{
		get
		{
			lock (_gate)
			{
				if (!_active)
				{
					return TimeSpan.Zero;
				}

				// This uses wall-clock time only for display; the retry itself is timed by the
				// Timer.
				TimeSpan left = _dueAtUtc - DateTime.UtcNow;
				return left > TimeSpan.Zero ? left : TimeSpan.Zero;
			}
		}
	}

	/// <summary>
	/// Decides what to do about a failure, and starts the wait if the decision is to
	/// retry.
	/// </summary>
	/// <remarks>
	/// The decision itself is <see cref="ReconnectPolicy.Decide"/>'s; this method only
	/// supplies it with what it needs - the budget, whether a network is present,
	/// whether the user has cancelled - and acts on the answer. A <c>Retry</c> verdict
	/// is recorded against the budget before the timer is armed, so that a failure
	/// arriving during the wait cannot win a second attempt by the race.
	/// </remarks>
	public ReconnectVerdict Consider(ErrorCode failure)
	{
		return Consider(failure, established: true);
	}

	/// <summary>
	/// Decides what to do about a failure (see the single-argument overload).
	/// </summary>
	/// <param name="established">
	/// True when the tunnel had come up before it dropped; false for failures inside an
	/// attempt that never came up. Passed on to ReconnectPolicy.Decide.
	/// </param>
	public ReconnectVerdict Consider(ErrorCode failure, bool established)
	{
		lock (_gate)
		{
			// After disposal a verdict still comes back, a plain stop, so callers need no separate
			// disposed path.
			if (_disposed)
			{
				return new ReconnectVerdict(ReconnectDecision.StopCancelled, TimeSpan.Zero, _attempt, _limit);
			}
		}

		// The network probe and the policy decision run outside the lock, so a slow probe never
		// holds up the timer callback or property reads.
		bool networkOn = SafeNetworkCheck();
		bool cancelledNow;
		lock (_gate)
		{
			cancelledNow = _cancelled;
		}

		ReconnectVerdict verdict = _policy.Decide(failure, _budget, networkOn, cancelledNow, _jitter(), established);

		lock (_gate)
		{
			_attempt = verdict.Attempt;
			_limit = verdict.Limit;
			_waitingForNetwork = verdict.Decision == ReconnectDecision.WaitForNetwork;
			_exhausted = verdict.Decision == ReconnectDecision.StopBudgetExhausted;
		}

		_log.Information(
			"Reconnect considered",
			new LogField("failure", failure),
			new LogField("decision", verdict.Decision),
			new LogField("attempt", verdict.Attempt),
			new LogField("limit", verdict.Limit),
			new LogField("delaySeconds", Math.Round(verdict.Delay.TotalSeconds, 1)));

		switch (verdict.Decision)
		{
			case ReconnectDecision.Retry:
				// The attempt is charged before arming, so a failure that arrives during the wait
				// sees the spent budget.
				_budget.RecordAttempt(_policy.BudgetWindow);
				Arm(verdict.Delay, waitingForNetwork: false);
				break;

			case ReconnectDecision.WaitForNetwork:
				Arm(verdict.Delay, waitingForNetwork: true);
				break;

			case ReconnectDecision.StopBudgetExhausted:
				// Running out of budget starts a cooldown, so the next burst cannot begin right
				// away.
				_budget.BeginCooldown(_policy.Cooldown);
				Disarm();
				break;

			default:
				Disarm();
				break;
		}

		return verdict;
	}

	/// <summary>
	/// Stops any wait and refuses further automatic reconnection until
	/// <see cref="Reset"/>.
	/// </summary>
	/// <remarks>
	/// This is the mechanism behind the rule that user cancellation must win even while
	/// a backoff delay is running: disarming the timer alone
	/// would let a wait that had already fired slip through, so the flag is what
	/// actually closes that window.
	/// </remarks>
	public void Cancel()
	{
		lock (_gate)
		{
			_cancelled = true;
		}

		// Disarm runs after the flag is set: a callback that fires in between sees _cancelled and
		// returns.
		Disarm();

		_log.Information("Reconnecting cancelled");
	}

	/// <summary>
	/// Clears the budget and the cancelled state, for a run the user chose to start or
	/// an established session that has been stable long enough to prove the budget
	/// should not still count.
	/// </summary>
	public void Reset()
	{
		// The timer is stopped before the state is cleared, so a pending callback cannot fire with
		// the new state as though it were a fresh attempt.
		Disarm();
		_budget.Reset();

		lock (_gate)
		{
			_cancelled = false;
			_exhausted = false;
			_waitingForNetwork = false;
			_attempt = 0;
			_limit = _policy.MaximumAttempts;
		}
	}

	/// <summary>
	/// Tells the coordinator a network arrived, for the waits that were only waiting
	/// for one.
	/// </summary>
	public void NetworkAppeared()
	{
		bool wait;
		lock (_gate)
		{
			wait = _active && _waitingForNetwork && !_cancelled && !_disposed;
		}

		if (wait)
		{
			_log.Information("A network appeared while waiting for one");

			// Re-arming with zero delay fires the pending wait at once, keeping the same attempt
			// number.
			Arm(TimeSpan.Zero, waitingForNetwork: true);
		}
	}

	public void Dispose()
	{
		lock (_gate)
		{
			if (_disposed)
			{
				return;
			}

			_disposed = true;
		}

		Disarm();
		// Dropping subscribers releases their references, so nothing is raised after disposal.
		Due = null;
	}

	private bool SafeNetworkCheck()
	{
		try
		{
			return _networkAvailable();
		}
		catch (Exception)
		{
			// A failed check is treated as "no network": the conservative reading is to
			// wait rather than spend an attempt against a connection that may not be
			// there.
			return false;
		}
	}

	private void Arm(TimeSpan delay, bool waitingForNetwork)
	{
		lock (_gate)
		{
			if (_disposed || _cancelled)
			{
				return;
			}

			_active = true;
			_waitingForNetwork = waitingForNetwork;
			_dueAtUtc = DateTime.UtcNow + delay;

			if (_timer == null)
			{
				// The timer is created unstarted and then given its due time, so it fires once and
				// never repeats.
				_timer = new Timer(OnDue, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
			}

			_timer.Change(delay, Timeout.InfiniteTimeSpan);
		}
	}

	private void Disarm()
	{
		Timer timer;
		lock (_gate)
		{
			_active = false;
			_waitingForNetwork = false;
			timer = _timer;
			_timer = null;
		}

		if (timer != null)
		{
			// Disposing outside the lock keeps a callback that is already waiting for _gate from
			// being blocked by this thread.
			timer.Dispose();
		}
	}

	private void OnDue(object state)
	{
		int attempt;
		int limit;
		bool waitingForNetwork;

		lock (_gate)
		{
			// A callback can still run after Disarm or Cancel; these flags make that late call do
			// nothing.
			if (_disposed || _cancelled || !_active)
			{
				return;
			}

			attempt = _attempt;
			limit = _limit;
			waitingForNetwork = _waitingForNetwork;
			_active = false;
		}

		// The handler is copied first, so Dispose clearing Due cannot cause a null call.
		EventHandler<ReconnectDueEventArgs> handler = Due;
		if (handler == null)
		{
			return;
		}

		// Invoked outside the lock so that a subscriber which reacts by calling back in
		// cannot deadlock against it.
		try
		{
			handler(this, new ReconnectDueEventArgs(attempt, limit, waitingForNetwork));
		}
		catch (Exception ex)
		{
			// A throwing subscriber is logged rather than rethrown, because an exception on a
			// timer thread would end the process.
			_log.Error("A reconnect subscriber threw", new LogField("detail", ex.Message));
		}
	}
}
