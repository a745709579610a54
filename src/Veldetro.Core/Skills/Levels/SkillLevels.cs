namespace Veldetro.Core.Skills.Levels;

public static class SkillLevels
{
    /// <summary>Levels played on one staff (the melody) alone.</summary>
    public static bool IsSingleStaff(SkillLevel level) => level <= SkillLevel.Beginner;
}
