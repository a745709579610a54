using Veldetro.Core.Grading.Training.Trainers.PlayableTrainers;
using Veldetro.Core.Lessons;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs.Scores;

namespace Veldetro.Core.Grading.Training.Trainers;

/// <summary>Trains a lesson's challenge: done once its passing level is passed.</summary>
public class LessonChallengeTrainer : ScorePlayableTrainer {
	public LessonChallengeTrainer(UserTrainingState state, ScorePart part, LessonChallenge challenge) : base(state, part, challenge.PlayableId) {
		Challenge = challenge;
	}

	public LessonChallenge Challenge { get; }

	protected override SkillLevel FinalLevel => Challenge.PassingLevel;
}
