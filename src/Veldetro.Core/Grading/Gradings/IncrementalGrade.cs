namespace Veldetro.Core.Grading.Gradings;

/// <summary>The grade of an attempt as it goes, after a note was played or missed.</summary>
public class IncrementalGrade {
	public IncrementalGrade(GradedAttempt attempt, GradeHint hint) {
		Attempt = attempt;
		Hint = hint;
	}

	public GradedAttempt Attempt { get; }
	public GradeHint Hint { get; }
}

/// <summary>What helps the player now: the keyboard shows the notes to play.</summary>
public record GradeHint(bool ShowKeyboard);
