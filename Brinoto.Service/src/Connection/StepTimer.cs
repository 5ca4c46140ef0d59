using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Brinoto.Core.Connection;

namespace Brinoto.Service.Connection;

/// <summary>
/// Times the steps of one operation on the monotonic clock, for a single log field.
/// </summary>
/// <remarks>
/// Each mark records the time since the previous mark, or since the timer was made, so the
/// steps add up to the whole.
/// </remarks>
public sealed class StepTimer
{
	private readonly IMonotonicClock _clock;
	private readonly object _gate = new object();
	private readonly List<KeyValuePair<string, TimeSpan>> _steps = new List<KeyValuePair<string, TimeSpan>>();
	private TimeSpan _last;

	public StepTimer(IMonotonicClock clock)
	{
		if (clock == null)
		{
			throw new ArgumentNullException(nameof(clock));
		}

		_clock = clock;
		_last = clock.Elapsed;
	}

	/// <summary>Ends the current step under the given name and starts the next.</summary>
	public void Mark(string step)
	{
		lock (_gate)
		{
			TimeSpan now = _clock.Elapsed;
			_steps.Add(new KeyValuePair<string, TimeSpan>(step, now - _last));
			_last = now;
		}
	}

	/// <summary>The steps in order, for example <c>preflight=120ms, engineStart=340ms</c>.</summary>
	public string Summarise()
	{
		StringBuilder builder = new StringBuilder();
		lock (_gate)
		{
			foreach (KeyValuePair<string, TimeSpan> step in _steps)
			{
				if (builder.Length > 0)
				{
					builder.Append(", ");
				}

				builder.Append(step.Key);
				builder.Append('=');
				builder.Append(step.Value.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture));
				builder.Append("ms");
			}
		}

		return builder.ToString();
	}
}
