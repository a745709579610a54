using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Contexts;
using IZ.Core.Utils.Drawing;
using Veldetro.Core.Engraving;
using Veldetro.Core.Grading.PracticePlanning;
using Veldetro.Core.Grading.Training.Trainers;
using Veldetro.Core.Grading.Training.Trainers.PlayableTrainers;
using Veldetro.Core.Recording;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Users;

namespace Veldetro.Core.Grading.Gradings;

/// <summary>
/// Grades a play session of one part: attempt after attempt (the trainer choosing each one's options), the keys of the
/// recording graded against the music as the engraver's frame loop drives <see cref="UpdateLoop"/>, each finished attempt
/// sent to the server, until the trainer is done or the session is ended.
/// </summary>
public class Grader : IDisposable {
	private readonly IZContext _context;
	private readonly INoteRecording _recording;
	private readonly IGradedEngraver _engraver;
	private readonly UserScoreSession _scoreSession;
	private readonly Action<UserScoreSession> _attemptDone;
	private readonly Stopwatch _clock = new();
	private TaskCompletionSource? _attemptComplete;
	private bool _ended;

	public Grader(IZContext context, IPlayableTrainer trainer, INoteRecording recording, IGradedEngraver engraver,
		UserScoreSession scoreSession, Action<UserScoreSession> attemptDone) {
		_context = context;
		Trainer = trainer;
		_recording = recording;
		_engraver = engraver;
		_scoreSession = scoreSession;
		_attemptDone = attemptDone;
	}

	public IPlayableTrainer Trainer { get; }
	public ScorePart ScorePart => Trainer.ScorePart;
	public ScoreEngraver? Engraver { get; private set; }
	public GradedAttempt? CurrentAttempt { get; private set; }
	public GradedAttempt? LastAttempt { get; private set; }

	/// <summary>An attempt is being played.</summary>
	public bool IsActive => _attemptComplete != null;

	public bool IsPaused { get; set; }

	public float GetPositionOfBeat(long beat) => Engraver?.PositionOfBeat(ScorePart, beat) ?? 0f;

	public async Task GradeSession(GradingOptions? options) {
		await _engraver.OnSessionBegan(this);
		Engraver = new ScoreEngraver(_context, ScorePart.Score, EngravingOptions.ForPlay(_context, ScorePart.Instrument));
		Engraver.Engrave(_engraver, ScorePart);
		while (!_ended && options != null) {
			var attempt = new GradedAttempt(ScorePart, options) { IsRepeat = LastAttempt?.Skill == options.Skill };
			CurrentAttempt = attempt;
			await _engraver.OnAttemptBeginning(this, attempt);
			if (_ended) break;
			attempt.CountIn();
			_context.Log.Information("[GRADE] attempt {id} {skill} beats {start}-{stop} count-in {countIn}", attempt.Id, attempt.Skill, options.BeatStart,
				attempt.BeatRange.BeatNumber + attempt.BeatRange.BeatDuration, attempt.CountInBeats);
			while (_recording.TryTakeNote(out _, out _)) { }
			_clock.Restart();
			_attemptComplete = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			await _attemptComplete.Task;
			_attemptComplete = null;
			if (_ended) break;
			await _engraver.OnGoalComplete(this, attempt);
			var grade = attempt.Finish();
			_engraver.OnAttemptFinished(this, attempt);
			var result = await _context.BeginRequest<GradeMutations>().GradeFinish(new GradeFinishArgs {
				Context = _context, ScoreSessionId = _scoreSession.Id, ClientAttemptId = attempt.Id, Grade = grade,
				Passed = ScorePlayableTrainer.Passes(grade), Skill = attempt.Skill, PlayedSeconds = Math.Max(0, attempt.Timer.Seconds),
			}).Execute();
			_context.Log.Information("[GRADE] attempt {id}: accuracy {accuracy} timing {timing} hit {hit}/{count} extra {extra} passed {passed}",
				attempt.Id, grade.Accuracy, grade.Timing, grade.NotesHit, grade.NoteCount, grade.NotesExtra, result.Passed);
			Trainer.OnAttemptGraded(attempt, result);
			LastAttempt = attempt;
			_engraver.OnAttemptGraded(this, result);
			_attemptDone(_scoreSession);
			options = await Trainer.GetNextGradingOptions();
		}
		CurrentAttempt = null;
		await _engraver.OnSessionEnded(this);
	}

	/// <summary>One frame of an attempt: the keys played since, then the music moved on by the time passed (not while paused).</summary>
	public void UpdateLoop() {
		var attempt = CurrentAttempt;
		if (attempt == null || _attemptComplete == null) return;
		var seconds = _clock.Elapsed.TotalSeconds;
		_clock.Restart();
		while (_recording.TryTakeNote(out var note, out var pressed)) {
			if (_engraver.OnNotePressRelease(note, pressed) || !pressed) continue;
			var grade = attempt.Play(note);
			if (grade == null)
				_engraver.EngraveExtraNote(new ZPoint(GetPositionOfBeat(attempt.Timer.CurrentBeat), 0));
			_engraver.OnGradeUpdated(this, grade ?? attempt.LastGrade, grade != null);
		}
		if (!IsPaused)
			attempt.Update(seconds * (attempt.Options.Speed > 0 ? attempt.Options.Speed / 100.0 : 1));
		CheckCompletion();
	}

	/// <summary>Ends the attempt once its music is over.</summary>
	public void CheckCompletion() {
		if (CurrentAttempt is { IsComplete: true }) _attemptComplete?.TrySetResult();
	}

	/// <summary>Stops grading: the attempt under way is dropped, and the session ends.</summary>
	public void EndSessionNow() {
		_ended = true;
		_attemptComplete?.TrySetResult();
	}

	public void Dispose() => EndSessionNow();
}
