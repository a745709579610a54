using System;
using System.Collections.Generic;
using IZ.Core.Auth;
using Veldetro.Core.Users;

namespace Veldetro.Core.Engagement;

/// <summary>What the account card shows of a musician at a moment: greeting, today's practice against the goal, the
/// streak, whether a streak freeze is offered, what to play next, targets and achievements.</summary>
public record AccountCardModel(bool IsVirtual, string Greeting, string Today, string Habit, uint GoalTarget, uint GoalMinutes, string GoalTitle,
	bool ShowFreeze, List<Recommendation> Next, PracticeTargets Targets, List<UserAchievement> Achievements) {
	public static AccountCardModel From(TuneUser user, List<Recommendation> picks, DateTime now) {
		var stats = user.Stats;
		var minutes = stats.LastPracticeDay == now.Date ? (uint)(stats.DaySeconds / 60) : 0u;
		var practisedLately = stats.LastPracticeDay >= now.Date.AddDays(-1);
		var streak = practisedLately ? stats.Streak : 0;
		return new AccountCardModel(
			ZRoles.IsVirtualUser(user.Role),
			(now.Hour < 12 ? "Good morning" : now.Hour < 18 ? "Good afternoon" : "Good evening") + ", " + user.Username,
			minutes == 0 ? "Nothing played today yet" : $"{minutes} min played today",
			streak == 0 ? "Play today to start a streak" : $"{streak}-day streak · {stats.Coins} coins",
			stats.Targets.MinutesPerDay,
			minutes,
			$"{minutes} of {stats.Targets.MinutesPerDay} minutes",
			streak > 0 && stats.Freezes == 0 && stats.Coins >= UserStats.FreezeCost,
			picks,
			stats.Targets,
			stats.Achievements);
	}
}
