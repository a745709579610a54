// Stand-in for Unity's UnityEngine.AudioSettings: the audio clock, in seconds since the player started.
namespace UnityEngine
{
    public static class AudioSettings
    {
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

        public static double dspTime => Clock.Elapsed.TotalSeconds;
    }
}
