using System;
using IZ.Core.Data;
using Veldetro.Core.Grading.Graded;
using Veldetro.Core.Skills.Levels;

namespace Veldetro.Core.Users;

/// <summary>The attempts at one part in a practice session, and the last one's grade.</summary>
public class UserScoreSession : ModelId
{
    public string UserId { get; set; } = "";
    public string PracticeSessionId { get; set; } = "";
    public string ScoreId { get; set; } = "";
    public string ScorePartId { get; set; } = "";
    public SkillLevel Skill { get; set; }
    public DateTime StartedAt { get; set; }
    public int Attempts { get; set; }
    public GradedObject? LastGrade { get; set; }
    public bool Passed { get; set; }

    /// <summary>The round an exercise session asks, or null.</summary>
    public Veldetro.Core.Grading.Exercises.ExercisePreparation? ExercisePreparation { get; set; }
}
