using System;

namespace Pages.Play
{
    /// <summary>Why the music is hidden.</summary>
    [Flags]
    public enum HideReason
    {
        None = 0,
        Pause = 1,
        Prompt = 2,
    }
}
