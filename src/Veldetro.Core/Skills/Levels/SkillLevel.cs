namespace Veldetro.Core.Skills.Levels;

/// <summary>How well a player plays, from a first-time player up.</summary>
public enum SkillLevel
{
    TotalBeginner,
    Beginner,
    Intermediate,
    Advanced,
    Expert,
}
