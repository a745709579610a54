namespace Veldetro.Core.Sounds.Backing;

/// <summary>The musician's choice of backing (the accompaniment heard while they play).</summary>
public class BackingSettings {
	public string StyleId { get; set; } = BackingStyles.None;

	public bool Matches(BackingSettings other) => other != null && other.StyleId == StyleId;
}
