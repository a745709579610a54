using System;
using Veldetro.Core.Skills.Levels;

namespace Veldetro.Core.Lessons;

/// <summary>A lesson challenge's stars: one for clearing its passing level, one more for each level above, at most three.</summary>
public static class StarRating {
	public const int MaxStars = 3;

	public static int Stars(SkillLevel passingLevel, SkillLevel? cleared) =>
		cleared == null || cleared < passingLevel ? 0 : Math.Min(MaxStars, 1 + (cleared.Value - passingLevel));
}
