using Audio.Synths;
using Audio.Wave;
using IZ.Core.Contexts;

namespace Lib
{
    /// <summary>The app's sound devices.</summary>
    public class TuneAudioVideo
    {
        public TuneAudioVideo(IZContext context, TunePrefs prefs)
        {
            Metronome = new MetronomeSynth(context.Log);
            Microphones = new MicrophoneManager(prefs);
        }

        public MetronomeSynth Metronome { get; }

        public IMicrophoneManager Microphones { get; }
    }
}
