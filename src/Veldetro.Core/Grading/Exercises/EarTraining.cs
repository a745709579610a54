using System;
using System.Collections.Generic;
using System.Linq;
using Veldetro.Core.Songs.Scores;

namespace Veldetro.Core.Grading.Exercises;

/// <summary>A note to hear: its MIDI note, the key's tonic (MIDI, in the note's octave) and its scale degree (1–7).</summary>
public record EarTrainingTarget(int Id, int Midi, int Key, int Octave, int Degree);

/// <summary>A sound of ear training: when (seconds from the start), which MIDI note, how long.</summary>
public record EarTrainingCue(double StartSeconds, int Semitone, double DurationSeconds);

public record EarTrainingFeedback(string Explanation, bool Correct, bool FirstCorrect);

public static class EarTrainingRound {
	private static readonly int[] Major = { 0, 2, 4, 5, 7, 9, 11 };

	/// <summary>The part's notes as targets, each with its degree in the part's key (the nearest degree below when it is
	/// outside the scale).</summary>
	public static List<EarTrainingTarget> Collect(ScorePart part) =>
		part.Notes.Where(n => n.Pitch != null && !n.Flags.HasFlag(NoteFlag.Rest)).Select((n, i) => {
			var tonic = ((part.GetKeySignature(n.BeatNumber).Fifths * 7) % 12 + 12) % 12;
			var octave = (n.Pitch!.Midi - tonic) / 12;
			var step = ((n.Pitch.Midi - tonic) % 12 + 12) % 12;
			return new EarTrainingTarget(i, n.Pitch.Midi, octave * 12 + tonic, octave, Array.FindLastIndex(Major, s => s <= step) + 1);
		}).ToList();

	public static List<EarTrainingTarget> ResolvePrepared(List<EarTrainingTarget> collected, List<int> targetIds) =>
		targetIds.Select(id => collected[id % collected.Count]).ToList();
}

public static class EarTrainingPlayback {
	public const double ChordSeconds = 0.6;

	/// <summary>The key: I, IV, V, I chords in the tonic's octave.</summary>
	public static List<EarTrainingCue> Cadence(int key, int octave) =>
		new[] { 0, 5, 7, 0 }.SelectMany((root, i) => new[] { 0, 4, 7 }.Select(third => new EarTrainingCue(i * ChordSeconds, key + root + third, ChordSeconds))).ToList();

	public static List<EarTrainingCue> Target(EarTrainingTarget target) => new() { new EarTrainingCue(0, target.Midi, 1.0) };

	public static List<EarTrainingCue> CadenceThenTarget(EarTrainingTarget target) =>
		Cadence(target.Key, target.Octave).Append(new EarTrainingCue(4 * ChordSeconds + 0.4, target.Midi, 1.0)).ToList();
}

/// <summary>
/// A round of ear training: the first target is a worked example (not scored), then each target is heard and its degree
/// answered; a wrong answer may be tried again (it is no longer first-correct); revealing counts as wrong.
/// </summary>
public class EarTrainingGame {
	private readonly List<EarTrainingTarget> _targets;
	private int _index;
	private bool _wrongOnce;

	public EarTrainingGame(ExercisePreparation prepared, List<EarTrainingTarget> targets, bool workedExample) {
		Prepared = prepared;
		_targets = targets;
		ShowingExample = workedExample;
	}

	public ExercisePreparation Prepared { get; }
	public EarTrainingTarget Current => _targets[Math.Min(_index, _targets.Count - 1)];
	public bool ShowingExample { get; private set; }
	public List<(int TargetId, bool FirstCorrect)> Answers { get; } = new();
	public List<EarTrainingFeedback> Feedback { get; } = new();
	public string? PlaybackError { get; private set; }
	public bool HeardCurrent { get; private set; }
	public bool RoundComplete => _index >= _targets.Count;
	public IReadOnlyList<string> Buttons { get; } = Enumerable.Range(1, 7).Select(d => d.ToString()).ToList();
	public string RelatedPianoPath => "sheet-music/beethoven/ode-to-joy";

	public int ChoiceValue(string button) => int.Parse(button);

	public void MarkHeard(bool heard, string? error = null) {
		HeardCurrent = heard;
		PlaybackError = error;
	}

	/// <summary>Null until the target was heard.</summary>
	public EarTrainingFeedback? Answer(string choice) {
		if (!HeardCurrent || RoundComplete) return null;
		if (ChoiceValue(choice) != Current.Degree) {
			_wrongOnce = true;
			return Note(new EarTrainingFeedback($"Not {choice}: listen again.", false, false), advance: false);
		}
		return Note(new EarTrainingFeedback($"Yes, degree {Current.Degree}.", true, !_wrongOnce), advance: true);
	}

	public EarTrainingFeedback Reveal() => Note(new EarTrainingFeedback($"It was degree {Current.Degree}.", false, false), advance: true);

	private EarTrainingFeedback Note(EarTrainingFeedback feedback, bool advance) {
		if (!advance) return feedback;
		if (!ShowingExample) {
			Answers.Add((Current.Id, feedback.FirstCorrect));
			Feedback.Add(feedback);
		}
		ShowingExample = false;
		_wrongOnce = false;
		HeardCurrent = false;
		_index++;
		return feedback;
	}

	public ExerciseResponse ToResponse(string clientAttemptId) => new() { ClientAttemptId = clientAttemptId, Answers = Answers.ToList() };
}
