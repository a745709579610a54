using Veldetro.Core.Grading.Graded;

namespace Veldetro.Core.Grading.Gradings;

/// <summary>What the server made of a finished attempt.</summary>
public class GradingResult {
	public string ScoreSessionId { get; set; } = "";
	public GradedObject Grade { get; set; } = new();
	public bool Passed { get; set; }

	/// <summary>The attempt finished the player's onboarding.</summary>
	public bool OnboardingCompleted { get; set; }
}
