using System;
using Veldetro.Core.Grading.Training.Trainers.PlayableTrainers;
using Veldetro.Core.Lessons;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs.Scores;

namespace Veldetro.Core.Grading.Training.Trainers;

/// <summary>Trains a lesson's challenge from its passing level up: done once the level of all its stars is passed.</summary>
public class LessonChallengeTrainer : ScorePlayableTrainer {
	/// <summary>
	/// Each challenge step belongs to one part and one challenge; its playable is the challenge's
	/// own.
	/// </summary>
	public LessonChallengeTrainer(UserTrainingState state, ScorePart part, LessonChallenge challenge) : base(state, part, challenge.PlayableId) {
		Challenge = challenge;
	}

	public LessonChallenge Challenge { get; }

	protected override SkillLevel FirstLevel => Challenge.PassingLevel;

	/// <summary>
	/// One level per star, starting at the passing level and capped at Expert. For example, three
	/// stars from level 2 end at level 4.
	/// </summary>
	protected override SkillLevel FinalLevel => (SkillLevel)Math.Min((int)Challenge.PassingLevel + StarRating.MaxStars - 1, (int)SkillLevel.Expert);
}
