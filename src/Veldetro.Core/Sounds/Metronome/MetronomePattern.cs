using System.Collections.Generic;

namespace Veldetro.Core.Sounds.Metronome;

/// <summary>One tick of a bar: its beat (from 1), its place within the beat (0 = the beat itself) and its
/// accent (0 none, 1 secondary, 2 the downbeat).</summary>
public readonly record struct MetronomeTick(int Beat, int Subdivision, int Accent);

/// <summary>The ticks of one bar, in order.</summary>
public static class MetronomePattern {
	/// <summary>Ticks per beat.</summary>
	public static int Parts(MetronomeSubdivision subdivision) => subdivision switch {
		MetronomeSubdivision.Eighths => 2,
		MetronomeSubdivision.Triplets => 3,
		MetronomeSubdivision.Sixteenths => 4,
		_ => 1,
	};

	public static List<MetronomeTick> Build(MetronomeSettings settings) {
		int parts = Parts(settings.Subdivision);
		bool compound = settings.Denominator == 8 && settings.Numerator > 3 && settings.Numerator % 3 == 0;
		var ticks = new List<MetronomeTick>(settings.Numerator * parts);
		for (int beat = 1; beat <= settings.Numerator; beat++) {
			int accent = settings.AccentPattern switch {
				MetronomeAccentPattern.None => 0,
				_ when beat == 1 => 2,
				MetronomeAccentPattern.Auto when compound && (beat - 1) % 3 == 0 => 1,
				_ => 0,
			};
			for (int part = 0; part < parts; part++) ticks.Add(new MetronomeTick(beat, part, part == 0 ? accent : 0));
		}
		return ticks;
	}
}
