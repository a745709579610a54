namespace Veldetro.Core.Sounds.Metronome;

/// <summary>Which beats of the bar are accented.</summary>
public enum MetronomeAccentPattern {
	/// <summary>The downbeat, and in a compound meter (6/8, 9/8, 12/8) the first beat of each group of three.</summary>
	Auto,

	/// <summary>The downbeat only.</summary>
	Downbeat,

	None,
}
