/*
 * Turns a graded attempt and the level change it caused into the texts of a result prompt.
 * Describe reads the attempt's grade, or an empty grade when it has none, and the attempt's skill
 * level. It then picks the headline, skill line and labels from the flags: a new star outranks a
 * level up, and a level up outranks a level down.
 */
using IZ.Core.Utils;
using Veldetro.Core.Grading.Graded;
using Veldetro.Core.Skills.Levels;

namespace Veldetro.Core.Grading.Gradings;

/// <summary>How an attempt's result reads on the begin-play prompt.</summary>
public record PracticeResult(string Headline, bool Celebrate, string Outcome, string SkillLine, string Dimensions, string Counts,
	string? PointsLine, string ContinueLabel, string ReturnLabel);

public static class PracticeResultText {
	public static PracticeResult Describe(GradedAttempt attempt, bool levelUp, bool levelDown, bool newerStar, bool isLesson) {
		var grade = attempt.Grade ?? new GradedObject();
		var level = attempt.Skill;
		var headline = newerStar ? "New star!" : levelUp ? "Level up!" : levelDown ? "Let's take it slower" : "Keep practising";
		// At Expert a level up has no level after it, so it reads as mastered; below Expert, level
		// + 1 names the next level.
		var skillLine = levelUp
			? level == SkillLevel.Expert ? "You mastered it" : "Next: " + (level + 1).ToProperTitle()
			: levelDown ? "Next: " + (level - 1).ToProperTitle() : "Again at " + level.ToProperTitle();
		return new PracticeResult(
			headline,
			levelUp,
			$"{Bips.BipPct(grade.Accuracy, 0)}% of the notes",
			skillLine,
			$"Accuracy {Bips.BipPct(grade.Accuracy, 0)}% · Timing {Bips.BipPct(grade.Timing, 0)}%",
			$"{grade.NotesHit} of {grade.NoteCount} notes · {grade.NotesExtra} extra",
			isLesson && newerStar ? "A new best for this challenge" : null,
			levelUp ? "Next level" : "Try again",
			isLesson ? "Back to the lesson" : "Done");
	}
}
