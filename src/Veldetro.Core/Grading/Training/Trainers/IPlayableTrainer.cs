using System.Collections.Generic;
using System.Threading.Tasks;
using Veldetro.Core.Grading.Gradings;
using Veldetro.Core.Grading.PracticePlanning;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs.Scores;

namespace Veldetro.Core.Grading.Training.Trainers;

/// <summary>Trains one part: chooses each attempt's options from how the attempts before went.</summary>
public interface IPlayableTrainer {
	UserTrainingState UserState { get; }
	ScorePart ScorePart { get; }

	/// <summary>The options last chosen.</summary>
	GradingOptions GradeOpts { get; }

	/// <summary>The next attempt's options; null when the part is done.</summary>
	Task<GradingOptions?> GetNextGradingOptions();

	void OnAttemptGraded(GradedAttempt attempt, GradingResult result);

	/// <summary>Each level of the part, and whether it is passed.</summary>
	IReadOnlyDictionary<SkillLevel, bool> CreateSkillMap();
}
