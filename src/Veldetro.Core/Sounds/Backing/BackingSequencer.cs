using System.Collections.Generic;
using System.Linq;
using Veldetro.Core.Songs.Scores.Changes;

namespace Veldetro.Core.Sounds.Backing;

/// <summary>A backing note to sound now, for how long.</summary>
public record BackingCue(int Midi, int Velocity, double DurationSeconds);

public static class BackingSequencer {
	public const int Velocity = 64;

	/// <summary>The plan's notes that start after <paramref name="fromBeat"/> and by <paramref name="toBeat"/>, timed at <paramref name="tempo"/>.</summary>
	public static List<BackingCue> Due(BackingPlan plan, long fromBeat, long toBeat, ScoreTempo tempo) =>
		plan.Notes.Where(n => n.BeatNumber > fromBeat && n.BeatNumber <= toBeat)
			.Select(n => new BackingCue(n.Pitch!.Midi, Velocity, (double)(n.Duration / tempo.TicksPerBeat * tempo.TimePerBeat))).ToList();
}
