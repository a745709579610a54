/*
 * Analytics parameters for an onboarding's progress, built from a stored onboarding.
 */
using Veldetro.Core.Users;

namespace Veldetro.Core.Analytics.Events;

/// <summary>An onboarding's progress.</summary>
public class OnboardingParams {
	public string PlayableId { get; set; } = "";
	public bool Completed { get; set; }
	public int Attempts { get; set; }

	/// <summary>
	/// Completed is true once CompletedAt is set; Attempts stays zero.
	/// </summary>
	public static OnboardingParams For(UserOnboarding onboarding) =>
		new() { PlayableId = onboarding.PlayableId, Completed = onboarding.CompletedAt != null };
}
