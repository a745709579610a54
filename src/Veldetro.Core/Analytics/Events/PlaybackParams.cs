namespace Veldetro.Core.Analytics.Events;

/// <summary>Sound that did not play, and why.</summary>
public class PlaybackParams {
	public string Failure { get; set; } = "";
}
