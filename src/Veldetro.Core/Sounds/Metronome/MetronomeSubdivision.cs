namespace Veldetro.Core.Sounds.Metronome;

/// <summary>How many ticks each beat is split into.</summary>
public enum MetronomeSubdivision {
	None,
	Eighths,
	Triplets,
	Sixteenths,
}
