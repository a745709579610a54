using System;
using System.Collections.Generic;
using System.Linq;

namespace Veldetro.Core.Sounds.Metronome;

/// <summary>The count-ins a musician can choose: none to four bars, in order.</summary>
public static class MetronomeCountIn {
	public const int MaxBars = 4;

	public static readonly IReadOnlyList<(string label, int bars)> Options =
		Enumerable.Range(0, MaxBars + 1).Select(b => (b == 0 ? "No count-in" : b == 1 ? "1 bar" : b + " bars", b)).ToList();

	/// <summary>The bars counted in for a setting (kept in range).</summary>
	public static int Bars(int countInBars) => Math.Clamp(countInBars, 0, MaxBars);

	public static int IndexOf(int countInBars) => Bars(countInBars);
}
