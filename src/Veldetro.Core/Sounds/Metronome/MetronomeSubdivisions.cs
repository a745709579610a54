namespace Veldetro.Core.Sounds.Metronome;

public static class MetronomeSubdivisions {
	/// <summary>The subdivision's name for a musician.</summary>
	public static string ToText(this MetronomeSubdivision subdivision) =>
		subdivision == MetronomeSubdivision.None ? "Quarters" : subdivision.ToString();
}
