using System.Collections.Generic;
using Veldetro.Core.Skills.Levels;

namespace Veldetro.Core.Grading.PracticePlanning;

/// <summary>How the next attempt is played: what, at which level and speed, which voices, which stretch.</summary>
public class GradingOptions {
	public string PlayableId { get; set; } = "";
	public SkillLevel Skill { get; set; }

	/// <summary>Percent of the written tempo; 0 plays it as written.</summary>
	public int Speed { get; set; }

	/// <summary>The voices graded; none means all.</summary>
	public List<ushort> Voices { get; set; } = new();

	public long BeatStart { get; set; }
	public long BeatStop { get; set; } = long.MaxValue;

	/// <summary>The music waits at each note until it is played (no clock, no metronome).</summary>
	public bool WaitForMe { get; set; }

	public int CountInBars { get; set; } = 1;
	public bool IsImprov { get; set; }

	/// <summary>The chord-guessing stretch of the attempt, when it is one.</summary>
	public ChordleChunk? ChordleChunk { get; set; }

	public bool IsDrillDownResume { get; set; }
	public object? DrillDownAttempt { get; set; }

	/// <summary>Plays at <paramref name="level"/>: below Intermediate the music waits for the player.</summary>
	public GradingOptions WithSkillLevel(SkillLevel level) {
		Skill = level;
		WaitForMe = level < SkillLevel.Intermediate;
		return this;
	}

	public GradingOptions Copy() => (GradingOptions)MemberwiseClone();
}
