/*
 * Holds each exercise's fixed page text as static instances of one record: a title and
 * introduction paragraphs, with no behavior of its own.
 */
namespace Veldetro.Core.Grading.Exercises;

/// <summary>An exercise's page: its title and the paragraphs that introduce it.</summary>
public record ExerciseDefinition(string PageTitle, string[] Introduction) {
	/// <summary>
	/// The twelve notes named here are the ones scored after the unscored worked example, which
	/// together make the thirteen targets a round prepares.
	/// </summary>
	public static readonly ExerciseDefinition EarTraining = new("Ear training", new[] {
		"Hear the key (a cadence), then one note: which degree of the scale is it?",
		"The first note is a worked example. Twelve notes make a round.",
	});

	public static readonly ExerciseDefinition RhythmTraining = new("Rhythm training", new[] {
		"Listen to the rhythm, then tap it (the pad, or the space bar) after the count-in.",
		"Calibrate once so taps are measured against what you hear.",
	});

	public static readonly ExerciseDefinition SightReading = new("Sight reading", new[] {
		"A note is shown: name it before the time runs out.",
	});
}
