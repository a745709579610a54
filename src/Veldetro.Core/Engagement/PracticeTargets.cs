using System;

namespace Veldetro.Core.Engagement;

/// <summary>A musician's practice goal: minutes a day, days a week.</summary>
public class PracticeTargets {
	public const uint MinMinutes = 5, MaxMinutes = 120, MinDays = 1, MaxDays = 7;

	public uint MinutesPerDay { get; set; } = 10;
	public uint DaysPerWeek { get; set; } = 5;

	public static uint ClampMinutes(uint minutes) => Math.Clamp(minutes, MinMinutes, MaxMinutes);

	public static uint ClampDays(uint days) => Math.Clamp(days, MinDays, MaxDays);
}
