using System;
using System.Collections.Generic;
using Veldetro.Core.Grading.Graded;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Songs.Scores.Changes;
using Veldetro.Core.Time;

namespace Veldetro.Core.Grading.Gradings;

/// <summary>Where an attempt is in its music: seconds from its first beat (negative during the count-in), and the
/// tick, tempo, beat and key there.</summary>
public class AttemptTimer {
	private readonly ScorePart _part;
	private readonly double _startSeconds;

	public AttemptTimer(ScorePart part, long startBeat, long countInBeats) {
		_part = part;
		_startSeconds = (double)BeatToTime.GetTimeOfBeatNumber(part, startBeat);
		var tempo = part.GetTempoAtBeatNumber(startBeat);
		Seconds = -(double)(countInBeats / tempo.TicksPerBeat * tempo.TimePerBeat);
	}

	/// <summary>Seconds from the attempt's first beat.</summary>
	public double Seconds { get; private set; }

	public decimal CurrentTime => (decimal)Seconds;

	public long CurrentBeat => BeatAt(_startSeconds + Seconds);

	public ScoreTempo CurrentTempo => _part.GetTempoAtBeatNumber(CurrentBeat);

	public ScoreKeySignature CurrentKeySignature => _part.GetKeySignature(CurrentBeat);

	/// <summary>The beat of the measure the timer is in (0 is the downbeat).</summary>
	public int CurrentBeatIndex {
		get {
			var tempo = CurrentTempo;
			var beat = (long)Math.Floor((CurrentBeat - tempo.BeatNumber) / tempo.TicksPerBeat);
			return (int)(((beat % tempo.Numerator) + tempo.Numerator) % tempo.Numerator);
		}
	}

	/// <summary>When (attempt seconds) the next beat starts.</summary>
	public decimal NextBeatChangeTime {
		get {
			var tempo = CurrentTempo;
			var beats = Math.Floor((CurrentBeat - tempo.BeatNumber) / tempo.TicksPerBeat) + 1;
			return (decimal)(TimeOf(tempo.BeatNumber + (long)(beats * tempo.TicksPerBeat)) - _startSeconds);
		}
	}

	/// <summary>The expected notes that may be played now and are not yet, by their tick.</summary>
	public Dictionary<long, List<GradedNote>> PendingMarks { get; } = new();

	/// <summary>Seconds from the attempt's first beat at which <paramref name="beat"/> sounds.</summary>
	public double SecondsOf(long beat) => TimeOf(beat) - _startSeconds;

	public void Advance(double seconds) => Seconds += seconds;

	private double TimeOf(long beat) => (double)BeatToTime.GetTimeOfBeatNumber(_part, beat);

	/// <summary>The tick at <paramref name="seconds"/> from the part's start (before it, at the first tempo).</summary>
	private long BeatAt(double seconds) {
		var tempos = _part.Tempos;
		for (int i = tempos.Count - 1; i >= 0; i--) {
			var at = TimeOf(tempos[i].BeatNumber);
			if (seconds >= at || i == 0)
				return tempos[i].BeatNumber + (long)Math.Floor((decimal)(seconds - at) / tempos[i].TimePerBeat * tempos[i].TicksPerBeat);
		}
		return 0;
	}
}
