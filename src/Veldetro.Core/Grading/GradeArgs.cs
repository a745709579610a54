using IZ.Core.Contexts;
using IZ.Core.Data;
using Veldetro.Core.Grading.Graded;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs;

namespace Veldetro.Core.Grading;

public class PracticeBeginArgs : TransientObject {
	public IZContext Context { get; set; }
	public InstrumentType InstrumentType { get; set; }
	public bool IsReview { get; set; }
}

public class GradePrepareArgs : TransientObject {
	public IZContext Context { get; set; }
	public string PracticeSessionId { get; set; } = "";
	public string ScoreId { get; set; } = "";
	public string ScorePartId { get; set; } = "";
	public SkillLevel Skill { get; set; }

	/// <summary>An exercise's round: its kind, seed and stage (prepared by the server).</summary>
	public ExerciseKind ExerciseKind { get; set; }
	public int ExerciseSeed { get; set; }
	public string? StageId { get; set; }
}

public class GradeFinishArgs : TransientObject {
	public IZContext Context { get; set; }
	public string ScoreSessionId { get; set; } = "";
	public string ClientAttemptId { get; set; } = "";
	public GradedObject Grade { get; set; } = new();
	public bool Passed { get; set; }

	/// <summary>The level the attempt was played at.</summary>
	public SkillLevel Skill { get; set; }

	/// <summary>An exercise round's answers, instead of a grade.</summary>
	public Exercises.ExerciseResponse? ExerciseResponse { get; set; }

	/// <summary>The seconds the attempt was played.</summary>
	public double PlayedSeconds { get; set; }
}
