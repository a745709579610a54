using System;
using System.Collections.Generic;
using IZ.Core.Data;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs;

namespace Veldetro.Core.Users;

/// <summary>A musician's sitting at an instrument, and the levels they had passed when it began.</summary>
public class PracticeSession : ModelId
{
    public string UserId { get; set; } = "";
    public InstrumentType InstrumentType { get; set; }
    public DateTime StartedAt { get; set; }

    /// <summary>Listening sessions: the seconds heard, once finished.</summary>
    public bool IsReview { get; set; }
    public double? ListenedSeconds { get; set; }

    /// <summary>The highest level passed on each playable so far.</summary>
    public Dictionary<string, SkillLevel> PassedLevels { get; set; } = new();
}
