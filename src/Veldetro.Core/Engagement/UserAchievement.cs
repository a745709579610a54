using System;

namespace Veldetro.Core.Engagement;

/// <summary>Something a musician achieved, which they can share.</summary>
public class UserAchievement {
	public string Id { get; set; } = "";
	public string Title { get; set; } = "";
	public DateTime EarnedAt { get; set; }
}
