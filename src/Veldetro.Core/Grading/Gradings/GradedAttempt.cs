using System;
using System.Collections.Generic;
using System.Linq;
using IZ.Core.Utils;
using Veldetro.Core.Grading.Graded;
using Veldetro.Core.Grading.PracticePlanning;
using Veldetro.Core.Recording;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Sounds.Notes;
using Veldetro.Core.Time;

namespace Veldetro.Core.Grading.Gradings;

/// <summary>
/// One play-through of a stretch of a part. A played note hits the nearest unplayed expected note of its pitch within
/// <see cref="HitWindowSeconds"/>; other played notes are extra; an expected note the timer passes by more than the
/// window is missed. With <see cref="GradingOptions.WaitForMe"/> the timer waits at each note until it is played.
/// </summary>
public class GradedAttempt {
	public const double HitWindowSeconds = 0.3;
	private readonly List<GradedNote> _notes;
	private readonly double _endSeconds;
	private int _missesInARow;
	private readonly HashSet<GradedNote> _missed = new();

	public GradedAttempt(ScorePart part, GradingOptions options) {
		ExpectedScorePart = part;
		Options = options;
		var stop = Math.Min(options.BeatStop, part.BeatDuration);
		BeatRange = new BeatSpan(options.BeatStart, Math.Max(0, stop - options.BeatStart));
		CountIn();
		AllMarks = part.Staves.SelectMany(s => s.Measures).SelectMany(m => m.Marks)
			.Where(m => options.Voices.Count == 0 || options.Voices.Contains(m.Voice))
			.Select(m => new GradedMark(m, m.Notes
				.Where(n => n.Pitch != null && !n.Flags.HasFlag(NoteFlag.Rest) && n.BeatNumber >= options.BeatStart && n.BeatNumber < stop)
				.Select(n => new GradedNote(n, Timer.SecondsOf(n.BeatNumber))).ToList()))
			.Where(m => m.GradedNotes.Count > 0)
			.OrderBy(m => m.Mark.BeatNumber).ToList();
		_notes = AllMarks.SelectMany(m => m.GradedNotes).OrderBy(n => n.ExpectedTime).ToList();
		_endSeconds = Timer.SecondsOf(stop);
		LastGrade = new IncrementalGrade(this, new GradeHint(ShowsKeyboardAlways));
	}

	public string Id { get; } = Guid.NewGuid().ToString("N");
	public GradingOptions Options { get; }
	public ScorePart ExpectedScorePart { get; }
	public SkillLevel Skill => Options.Skill;
	public IConstrainedBeatSpan BeatRange { get; }
	public long CountInBeats { get; private set; }
	public object? DrillDown => Options.DrillDownAttempt;
	public AttemptTimer Timer { get; private set; }
	public List<GradedMark> AllMarks { get; }
	public List<PlayedNote> Extras { get; } = new();
	public IncrementalGrade LastGrade { get; private set; }

	/// <summary>Played at the same level as the attempt before.</summary>
	public bool IsRepeat { get; set; }
	public bool IsLevelUp { get; set; }
	public bool IsLevelDown { get; set; }
	public GradedObject? Grade { get; private set; }

	public bool IsComplete => Timer.Seconds > _endSeconds + (Options.WaitForMe ? 0 : HitWindowSeconds) && (!Options.WaitForMe || _notes.All(n => n.IsHit));

	public string AttemptText => (ExpectedScorePart.Score?.Title ?? ExpectedScorePart.Name) + " · " + Skill.ToProperTitle() +
	                             (Options.Speed > 0 && Options.Speed != 100 ? $" at {Options.Speed}%" : "");

	public string SubHeadingText => Options.WaitForMe
		? "The music waits for each note"
		: $"{Math.Round(ExpectedScorePart.GetTempoAtBeatNumber(Options.BeatStart).Bpm * (Options.Speed > 0 ? Options.Speed / 100.0 : 1))} beats per minute";

	private bool ShowsKeyboardAlways => Options.IsImprov || Skill <= SkillLevel.TotalBeginner;

	/// <summary>Sets the timer at the count-in that the options ask for now (the prompt sets them before play).</summary>
	public void CountIn() {
		CountInBeats = Options.WaitForMe ? 0 : Options.CountInBars * ExpectedScorePart.GetTempoAtBeatNumber(Options.BeatStart).MeasureBeatDuration;
		Timer = new AttemptTimer(ExpectedScorePart, Options.BeatStart, CountInBeats);
	}

	/// <summary>Moves the timer on by <paramref name="seconds"/> of music; with WaitForMe, no further than the first unplayed note.</summary>
	public void Update(double seconds) {
		if (Options.WaitForMe && _notes.FirstOrDefault(n => !n.IsHit) is { } waiting)
			seconds = Math.Max(0, Math.Min(seconds, waiting.ExpectedTime - Timer.Seconds));
		Timer.Advance(seconds);
		Timer.PendingMarks.Clear();
		foreach (var note in _notes.Where(n => !n.IsHit && Math.Abs(n.ExpectedTime - Timer.Seconds) <= HitWindowSeconds))
			(Timer.PendingMarks.TryGetValue(note.ExpectedNote.BeatNumber, out var list) ? list : Timer.PendingMarks[note.ExpectedNote.BeatNumber] = new()).Add(note);
		foreach (var note in _notes.Where(n => !n.IsHit && n.ExpectedTime < Timer.Seconds - HitWindowSeconds && _missed.Add(n))) {
			_missesInARow++;
			LastGrade = new IncrementalGrade(this, new GradeHint(ShowsKeyboardAlways || _missesInARow >= 2));
		}
	}

	/// <summary>Grades a key pressed now; null when it hit nothing (it is extra).</summary>
	public IncrementalGrade? Play(PlayedNote played) {
		played.Time = Timer.Seconds;
		var hit = _notes.Where(n => !n.IsHit && n.ExpectedNote.Pitch!.Midi == played.Midi && Math.Abs(n.ExpectedTime - played.Time) <= HitWindowSeconds)
			.OrderBy(n => Math.Abs(n.ExpectedTime - played.Time)).FirstOrDefault();
		if (hit == null) {
			Extras.Add(played);
			return null;
		}
		hit.Played = played;
		_missesInARow = 0;
		return LastGrade = new IncrementalGrade(this, new GradeHint(ShowsKeyboardAlways));
	}

	/// <summary>The attempt's grade: accuracy counts extras against it; timing is how close the hits were (WaitForMe: every hit is on time).</summary>
	public GradedObject Finish() {
		var hits = _notes.Where(n => n.IsHit).ToList();
		int count = _notes.Count, extra = Extras.Count;
		return Grade = new GradedObject {
			NoteCount = count,
			NotesHit = hits.Count,
			NotesExtra = extra,
			Accuracy = count + extra == 0 ? Bips.Whole : Math.Round(Bips.Whole * hits.Count / (count + extra)),
			Timing = hits.Count == 0 ? 0 : Options.WaitForMe ? Bips.Whole
				: Math.Round(Bips.Whole * (decimal)hits.Average(n => Math.Max(0, 1 - Math.Abs(n.TimingError) / HitWindowSeconds))),
			TimingAttack = hits.Count == 0 || Options.WaitForMe ? 0 : Math.Round((decimal)hits.Average(n => n.TimingError), 3),
		};
	}

	/// <summary>The pitches of the expected notes in measure <paramref name="bar"/> (from the attempt's first bar), one per pitch.</summary>
	public IEnumerable<NotePitch> GetSafeNotes(int bar) {
		var length = ExpectedScorePart.GetTempo(0).MeasureBeatDuration;
		return _notes.Where(n => length > 0 && (n.ExpectedNote.BeatNumber - Options.BeatStart) / length == bar)
			.Select(n => n.ExpectedNote.Pitch!).GroupBy(p => p.Midi).Select(g => g.First());
	}
}
