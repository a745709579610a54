namespace Veldetro.Core.Engagement;

/// <summary>Where a musician started onboarding from (None: not said).</summary>
public enum OnboardingSource { None, Home, Landing, Email }

public static class OnboardingPrompts {
	/// <summary>A source that carried the musician's intent to start (a landing page, an email).</summary>
	public static bool IsIntentSource(OnboardingSource source) => source is OnboardingSource.Landing or OnboardingSource.Email;

	/// <summary>What launched the start page.</summary>
	public class LaunchContext {
		public OnboardingSource Source { get; set; }

		public bool IsValid() => Source != OnboardingSource.None;
	}
}
