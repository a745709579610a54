/*
 * Steps a part's attempts up and down a ladder of levels. The constructor seeds the passed set
 * from the practice session's passed level for the playable. GetNextGradingOptions picks each
 * level from the last attempt's flags, and OnAttemptGraded sets those flags and records passes.
 * After the first options, OnAttemptGraded must run before each later call, because that call
 * reads the last attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Veldetro.Core.Grading.Graded;
using Veldetro.Core.Grading.Gradings;
using Veldetro.Core.Grading.PracticePlanning;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs.Scores;

namespace Veldetro.Core.Grading.Training.Trainers.PlayableTrainers;

/// <summary>
/// Trains a part level by level: it starts above the highest level passed before; a pass moves up (after
/// <see cref="FinalLevel"/> the part is done), a poor attempt (accuracy under 50%) moves down, anything else repeats.
/// </summary>
public class ScorePlayableTrainer : IPlayableTrainer {
	public const decimal PassAccuracy = 9000m, PassTiming = 6000m, PoorAccuracy = 5000m;
	private readonly HashSet<SkillLevel> _passed = new();
	private GradedAttempt? _last;

	public ScorePlayableTrainer(UserTrainingState state, ScorePart part, string playableId) {
		UserState = state;
		ScorePart = part;
		PlayableId = playableId;
		// A stored level of Intermediate marks TotalBeginner, Beginner and Intermediate as passed.
		if (state.Practice.PassedLevels.TryGetValue(playableId, out var best))
			foreach (var level in Enum.GetValues<SkillLevel>().Where(l => l <= best)) _passed.Add(level);
	}

	public UserTrainingState UserState { get; }
	public ScorePart ScorePart { get; }
	public string PlayableId { get; }
	public GradingOptions GradeOpts { get; private set; }

	protected virtual SkillLevel FinalLevel => SkillLevel.Expert;

	/// <summary>The level a part starts at when none was passed before.</summary>
	protected virtual SkillLevel FirstLevel => ScorePart.IntroLevels.DefaultIfEmpty(SkillLevel.TotalBeginner).First();

	public static bool Passes(GradedObject grade) => grade.Accuracy >= PassAccuracy && grade.Timing >= PassTiming;

	public Task<GradingOptions?> GetNextGradingOptions() {
		SkillLevel level;
		// The first call starts one level above the highest pass, capped at FinalLevel: a best of
		// Intermediate starts at Advanced, and a best of Expert repeats Expert.
		if (GradeOpts == null)
			level = _passed.Count == 0 ? FirstLevel : (SkillLevel)Math.Min((int)_passed.Max() + 1, (int)FinalLevel);
		else if (_last!.IsLevelUp && GradeOpts.Skill >= FinalLevel)
			return Task.FromResult<GradingOptions?>(null);
		else
			level = _last.IsLevelUp ? GradeOpts.Skill + 1 : _last.IsLevelDown ? GradeOpts.Skill - 1 : GradeOpts.Skill;
		// Later attempts build on GradeOpts.Copy(); the first starts from new options whose
		// BeatStop is the part's BeatDuration.
		var next = (GradeOpts?.Copy() ?? new GradingOptions { PlayableId = PlayableId, BeatStop = ScorePart.BeatDuration }).WithSkillLevel(level);
		// Levels up to Beginner are limited to the melody voices, and higher levels get an empty
		// list.
		next.Voices = SkillLevels.IsSingleStaff(level) ? ScorePart.MelodyVoices : new();
		GradeOpts = next;
		return Task.FromResult<GradingOptions?>(next);
	}

	public void OnAttemptGraded(GradedAttempt attempt, GradingResult result) {
		_last = attempt;
		attempt.IsLevelUp = result.Passed;
		// A failed attempt under 5000 accuracy moves down, but never below TotalBeginner: failing
		// Beginner at 4000 drops to TotalBeginner, while failing at 7000 repeats Beginner.
		attempt.IsLevelDown = !result.Passed && result.Grade.Accuracy < PoorAccuracy && attempt.Skill > SkillLevel.TotalBeginner;
		if (result.Passed) _passed.Add(attempt.Skill);
	}

	public IReadOnlyDictionary<SkillLevel, bool> CreateSkillMap() =>
		Enum.GetValues<SkillLevel>().Where(l => l <= FinalLevel).ToDictionary(l => l, _passed.Contains);

	public override string ToString() => $"<{PlayableId} {GradeOpts?.Skill} />";
}
