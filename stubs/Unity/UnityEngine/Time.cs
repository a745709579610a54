// Stand-in for Unity's UnityEngine.Time, advanced by EngineLoop.
namespace UnityEngine
{
    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Returns deltaTime as is in this stub, unlike Unity, where unscaledDeltaTime ignores
        /// Time.timeScale.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount { get; internal set; }
        public static int renderedFrameCount => frameCount;
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;
    }
}
