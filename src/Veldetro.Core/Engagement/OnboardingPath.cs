using System.Collections.Generic;
using Veldetro.Core.Users;

namespace Veldetro.Core.Engagement;

/// <summary>The start a musician's onboarding answers lead to: the steps to open, a lesson, and tomorrow's plan.</summary>
public class OnboardingPath {
	public UserOnboarding Onboarding { get; set; } = new();
	public List<OnboardingStep> Steps { get; set; } = new();
	public string? LessonId { get; set; }
	public string? Tomorrow { get; set; }
}

public record OnboardingStep(string Title, string Path, string? Reason);
