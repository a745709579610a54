using System.Collections.Generic;
using System.Linq;
using Veldetro.Core.Skills.Levels;

namespace Veldetro.Core.Users;

/// <summary>A musician's progress in a lesson.</summary>
public class UserLesson
{
    public string LessonId { get; set; } = "";
    public List<UserLessonChallenge> Challenges { get; set; } = new();
}

public class UserLessonChallenge
{
    public string ChallengeId { get; set; } = "";

    /// <summary>The levels the challenge was cleared at.</summary>
    public List<SkillLevel> ClearedLevels { get; set; } = new();

    public SkillLevel? BestClearedLevel() => ClearedLevels.Count == 0 ? null : ClearedLevels.Max();
}
