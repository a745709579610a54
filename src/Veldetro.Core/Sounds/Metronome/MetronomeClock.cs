namespace Veldetro.Core.Sounds.Metronome;

public static class MetronomeClock {
	/// <summary>The time between two ticks of the pattern.</summary>
	public static double SecondsPerTick(MetronomeSettings settings) =>
		settings.Bpm <= 0 ? 0 : 60.0 / settings.Bpm / MetronomePattern.Parts(settings.Subdivision);
}
