using System;

namespace Veldetro.Core.Users;

/// <summary>A musician's first steps: the playable that finishes it, the attempts made at it, and when it was finished.</summary>
public class UserOnboarding
{
    public string PlayableId { get; set; } = "";
    public int AttemptsMade { get; set; }
    public DateTime? CompletedAt { get; set; }

    /// <summary>The request that started it (the same answers sent again find it).</summary>
    public string StartId { get; set; } = "";
}
