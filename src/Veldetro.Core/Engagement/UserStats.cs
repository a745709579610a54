using System;
using System.Collections.Generic;

namespace Veldetro.Core.Engagement;

/// <summary>
/// A musician's practice habit: seconds played on their last practice day, the streak of practice days (a freeze
/// keeps it over one missed day), coins earned by passed attempts, targets and achievements.
/// </summary>
public class UserStats {
	public const int CoinsPerPass = 10, FreezeCost = 50;

	public DateTime? LastPracticeDay { get; set; }
	public double DaySeconds { get; set; }
	public int Streak { get; set; }
	public int Coins { get; set; }
	public int Freezes { get; set; }
	public PracticeTargets Targets { get; set; } = new();
	public List<UserAchievement> Achievements { get; set; } = new();

	/// <summary>Counts practice on <paramref name="day"/>: the streak grows on a new day after the last one (or after a
	/// missed day covered by a freeze), and starts again after a longer gap.</summary>
	public void AddPractice(DateTime day, double seconds, bool passed) {
		day = day.Date;
		if (LastPracticeDay != day) {
			var gap = LastPracticeDay == null ? int.MaxValue : (day - LastPracticeDay.Value).Days;
			var frozen = gap == 2 && Freezes > 0;
			if (frozen) Freezes--;
			Streak = gap == 1 || frozen ? Streak + 1 : 1;
			LastPracticeDay = day;
			DaySeconds = 0;
		}
		DaySeconds += seconds;
		if (passed) {
			Coins += CoinsPerPass;
			Earn("first-pass", "Passed a first song", day);
		}
		if (Streak >= 3) Earn("streak-3", "Three days in a row", day);
	}

	private void Earn(string id, string title, DateTime day) {
		if (Achievements.Exists(a => a.Id == id)) return;
		Achievements.Add(new UserAchievement { Id = id, Title = title, EarnedAt = day });
	}
}
