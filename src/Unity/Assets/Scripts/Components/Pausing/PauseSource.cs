using System;

namespace Components.Pausing
{
    /// <summary>What holds play paused; play runs while none does.</summary>
    [Flags]
    public enum PauseSource
    {
        None = 0,
        /// <summary>The player pressed pause: the pause screen covers the music.</summary>
        User = 1,
    }

    public static class PauseSources
    {
        public static bool IsPaused(PauseSource state) => state != PauseSource.None;

        public static bool IsMusicHidden(PauseSource state) => state.HasFlag(PauseSource.User);

        public static bool IsPauseScreenVisible(PauseSource state) => state.HasFlag(PauseSource.User);
    }
}
