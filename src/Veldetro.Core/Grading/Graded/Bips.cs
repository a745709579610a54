/*
 * Turns basis points into percent text.
 */
using System.Globalization;

namespace Veldetro.Core.Grading.Graded;

/// <summary>Basis points: 10000 bips are 100%.</summary>
public static class Bips {
	public const decimal Whole = 10000m;

	/// <summary>
	/// Divides by 100 and formats invariantly; for example, 2550 bips at 1 digit gives "25.5".
	/// </summary>
	public static string BipPct(decimal bips, int digits) =>
		(bips / 100m).ToString("F" + digits, CultureInfo.InvariantCulture);
}
