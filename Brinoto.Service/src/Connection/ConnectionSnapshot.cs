using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Brinoto.Contracts.Messages;
using Brinoto.Core.Connection;
using Brinoto.Core.Errors;

namespace Brinoto.Service.Connection;

/// <summary>
/// A record of where a run is.
/// </summary>
/// <remarks>
/// There is deliberately no setter for the items in the collections: a snapshot already
/// handed out must keep describing the instant it was handed out.
/// </remarks>
public sealed class ConnectionSnapshot
{
	private readonly List<DegradationReason> _degradations;
	private readonly List<AnnouncementKind> _announcements;
	private readonly List<string> _unmet;

	public ConnectionSnapshot(
		ConnectionPhase phase,
		string attemptId,
		string profileId,
		ConnectionFacts facts,
		ErrorCode failure,
		IEnumerable<DegradationReason>? degradations,
		IEnumerable<AnnouncementKind>? announcements,
		IEnumerable<string>? unmet)
	{
		// AttemptId and ProfileId may be null, which marks a snapshot taken before any attempt or
		// run started.
		Phase = phase;
		AttemptId = attemptId;
		ProfileId = profileId;
		// A null facts argument is replaced with an empty one, so readers never have to check
		// Facts for null.
		Facts = facts ?? new ConnectionFacts();
		Failure = failure;
		// Each list is copied from the caller's sequence, so later changes to the caller's source
		// cannot alter a snapshot already handed out; a null sequence becomes an empty list.
		_degradations = degradations == null
			? new List<DegradationReason>()
			: new List<DegradationReason>(degradations);
		_announcements = announcements == null
			? new List<AnnouncementKind>()
			: new List<AnnouncementKind>(announcements);
		_unmet = unmet == null
			? new List<string>()
			: new List<string>(unmet);
	}

	/// <summary>The phase of the state machine.</summary>
	public ConnectionPhase Phase { get; private set; }

	/// <summary>The attempt this picture belongs to; null before any attempt starts.</summary>
	public string AttemptId { get; private set; }

	/// <summary>The profile the run is connecting with; null before a run starts.</summary>
	public string ProfileId { get; private set; }

	/// <summary>Quantities gathered by earlier steps.</summary>
	public ConnectionFacts Facts { get; private set; }

	/// <summary>The failure code; <see cref="ErrorCode.None"/> when there is no failure.</summary>
	public ErrorCode Failure { get; private set; }

	/// <summary>The kind of trouble being reported while <see cref="Phase"/> is <see cref="ConnectionPhase.Degraded"/>.</summary>
	public ProblemKind Problem { get; set; }

	/// <summary>The phase in which <see cref="Failure"/> arose, if any.</summary>
	public ConnectionPhase? FailureStage { get; set; }

	/// <summary>When the current run was considered connected; empty otherwise.</summary>
	public DateTime? ConnectedSinceUtc { get; set; }

	/// <summary>How long the last finished attempt took end to end.</summary>
	public TimeSpan? LastAttemptDuration { get; set; }

	/// <summary>Upload bytes moved by the engine.</summary>
	public long? BytesSent { get; set; }

	/// <summary>Download bytes moved by the engine.</summary>
	public long? BytesReceived { get; set; }

	/// <summary>The most recent round-trip measurement.</summary>
	public TimeSpan? Latency { get; set; }

	/// <summary>Checks that did not pass but did not stop the run.</summary>
	public IList<DegradationReason> Degradations
	{
		// A new read-only wrapper is built on every read, so callers cannot add to or remove from
		// the private list.
		get { return new ReadOnlyCollection<DegradationReason>(_degradations); }
	}

	public IList<AnnouncementKind> Announcements
	{
		get { return new ReadOnlyCollection<AnnouncementKind>(_announcements); }
	}

	/// <summary>Requirements that are unmet while the run stays usable.</summary>
	public IList<string> UnmetConditions
	{
		get { return new ReadOnlyCollection<string>(_unmet); }
	}

	/// <summary>True while there is a working tunnel to report as such.</summary>
	public bool IsUsable
	{
		// Usability follows from the phase alone, so it can never disagree with Phase.
		get { return ConnectionPhases.IsUsable(Phase); }
	}

	/// <summary>A snapshot with nothing in it - the state at rest.</summary>
	public static ConnectionSnapshot Disconnected()
	{
		// Every field is empty or None, so a run at rest reports no attempt, profile, failure or
		// degradations.
		return new ConnectionSnapshot(
			ConnectionPhase.Disconnected,
			null,
			null,
			new ConnectionFacts(),
			ErrorCode.None,
			null,
			null,
			null);
	}
}
