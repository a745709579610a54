using Audio.Synths;
using IZ.Core.Contexts;

namespace Lib
{
    /// <summary>The app's sound devices.</summary>
    public class TuneAudioVideo
    {
        public TuneAudioVideo(IZContext context)
        {
            Metronome = new MetronomeSynth(context.Log);
        }

        public MetronomeSynth Metronome { get; }
    }
}
