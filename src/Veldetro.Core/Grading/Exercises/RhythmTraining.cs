using System;
using System.Collections.Generic;
using System.Linq;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Songs.Seeds.Stubs;

namespace Veldetro.Core.Grading.Exercises;

public enum RhythmPhase { Demonstration, CountIn, Tap, Result, Interrupted }

/// <summary>An onset of the phrase and the tap that met it (its error in seconds; null: missed).</summary>
public record RhythmOnsetResult(double OnsetBeats, double? Error);

public record RhythmResult(double Score, int Misses, int Extras, string Quality, List<RhythmOnsetResult> Results) {
	public string DescribeLine(RhythmOnsetResult result) => $"Beat {result.OnsetBeats + 1:0.#}: " +
		(result.Error is { } error ? Math.Abs(error) <= RhythmTrainingGame.OnTime ? "on time" : $"{Math.Abs(error) * 1000:0} ms {(error > 0 ? "late" : "early")}" : "missed");
}

public static class RhythmTrainingRound {
	public static readonly int[] Tempos = { 60, 80, 100 };

	/// <summary>The song's score of a stage (its first when it has none of that id).</summary>
	public static ScoreStub StageScore(SongStub song, string stageId) =>
		song.Scores.FirstOrDefault(s => s.Id == "rhythm-" + stageId) ?? song.Scores.First();

	/// <summary>The phrase: the notes of the part, in order (the seed and tempo do not change which).</summary>
	public static List<Note> Select(ScorePart part, int seed, int tempoBpm) =>
		part.Notes.Where(n => n.Pitch != null && !n.Flags.HasFlag(NoteFlag.Rest)).OrderBy(n => n.BeatNumber).ToList();

	public static List<Note> Resolve(List<Note> notes, List<int> targetIds) => targetIds.Where(i => i < notes.Count).Select(i => notes[i]).ToList();

	public static double PulseSeconds(string stageId, int tempoBpm) => 60.0 / tempoBpm / (stageId == "eighths" ? 2 : 1);
}

/// <summary>
/// A take of rhythm training: the phrase is demonstrated, counted in (four beats), then tapped; each onset takes the
/// nearest tap within <see cref="Window"/> seconds, other taps are extra; a take counts for mastery only when calibrated.
/// </summary>
public class RhythmTrainingGame {
	public const double Window = 0.25, OnTime = 0.1;
	private readonly List<double> _taps = new();
	private readonly bool _creditsMastery;
	private (string Kind, double At)? _lastPointer;

	public RhythmTrainingGame(ExercisePreparation offer, List<Note> notes, bool creditsMastery) {
		StageId = offer.StageId;
		BeatSeconds = 60.0 / offer.TempoBpm;
		var first = notes.FirstOrDefault()?.BeatNumber ?? 0;
		Onsets = notes.Select(n => (n.BeatNumber - first) / (double)MusicXmlReader.Divisions).ToList();
		PhraseSeconds = notes.Count == 0 ? 0 : (notes.Max(n => n.BeatNumber + n.Duration) - first) / (double)MusicXmlReader.Divisions * BeatSeconds + Window;
		_creditsMastery = creditsMastery;
	}

	public string StageId { get; }
	public double BeatSeconds { get; }
	public RhythmPhase Phase { get; private set; }
	public RhythmResult? Result { get; private set; }

	/// <summary>The onsets, in beats from the first.</summary>
	public List<double> Onsets { get; }
	public List<double> DemonstrationTimes => Onsets.Select(o => o * BeatSeconds).ToList();
	public List<double> CountInTimes => Enumerable.Range(0, 4).Select(i => i * BeatSeconds).ToList();
	public double CountInDuration => 4 * BeatSeconds;
	public double PhraseSeconds { get; }

	public static bool AcceptsSpace(string focusedTag) => focusedTag is not ("INPUT" or "TEXTAREA");

	public string CountLabel(int index) => (index + 1).ToString();

	public void MarkDemonstrated() => Phase = RhythmPhase.CountIn;

	public void MarkCountInDone() => Phase = RhythmPhase.Tap;

	public void Interrupt() => Phase = RhythmPhase.Interrupted;

	/// <summary>A pointer tap; false when it is the echo of a tap of another kind of pointer (within 50 ms).</summary>
	public bool AcceptPointer(string kind, double at) {
		var echo = _lastPointer is { } last && last.Kind != kind && Math.Abs(at - last.At) < 0.05;
		_lastPointer = (kind, at);
		return !echo;
	}

	/// <summary>A tap, seconds after the phrase's first onset; a tap of the count-in within <see cref="Window"/> of the
	/// first onset counts for it.</summary>
	public void Tap(double seconds) {
		if (Phase == RhythmPhase.Tap || Phase == RhythmPhase.CountIn && seconds >= -Window) _taps.Add(seconds);
	}

	public RhythmResult? Finish() {
		if (Phase != RhythmPhase.Tap) return null;
		var free = _taps.ToList();
		var results = Onsets.Select(onset => {
			var at = onset * BeatSeconds;
			var tap = free.Where(t => Math.Abs(t - at) <= Window).OrderBy(t => Math.Abs(t - at)).Cast<double?>().FirstOrDefault();
			if (tap != null) free.Remove(tap.Value);
			return new RhythmOnsetResult(onset, tap - at);
		}).ToList();
		var score = results.Count == 0 ? 0 : results.Count(r => r.Error is { } e && Math.Abs(e) <= OnTime) / (double)results.Count;
		Phase = RhythmPhase.Result;
		return Result = new RhythmResult(score, results.Count(r => r.Error == null), free.Count,
			score >= 0.8 ? "Steady." : score >= 0.5 ? "Close." : "Keep listening to the pulse.", results);
	}

	public string SkillLine(RhythmResult result) => !_creditsMastery ? "Calibrate to earn mastery for this stage."
		: result.Score >= 0.8 && result.Extras == 0 ? "Stage mastered." : "Not mastered yet: try it again.";

	public ExerciseResponse ToResponse(string clientAttemptId) =>
		new() { ClientAttemptId = clientAttemptId, TimingErrors = Result?.Results.Select(r => r.Error).ToList() ?? new() };
}

public static class RhythmScoreFeedback {
	/// <summary>The part's notes at an onset (beats from its first note).</summary>
	public static IEnumerable<Note> Notes(ScorePart part, double onsetBeats) {
		var notes = part.Notes.Where(n => n.Pitch != null).ToList();
		var first = notes.Select(n => n.BeatNumber).DefaultIfEmpty(0).Min();
		return notes.Where(n => Math.Abs((n.BeatNumber - first) / (double)MusicXmlReader.Divisions - onsetBeats) < 1e-6);
	}

	public static string ShortLabel(RhythmTrainingGame game, int index) =>
		game.Result?.Results[index].Error is { } error ? Math.Abs(error) <= RhythmTrainingGame.OnTime ? "✓" : error > 0 ? "late" : "early" : "miss";

	public static string Label(RhythmTrainingGame game, int index) =>
		game.Result is { } result ? result.DescribeLine(result.Results[index]) : "";
}
