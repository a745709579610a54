using Audio.Instruments;
using Audio.Midi;
using Audio.Synths;
using Audio.Wave;
using Audio.Wave.BassNet.Speakers;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Veldetro.Core.Synths;

namespace Lib
{
    /// <summary>The app's sound devices: outputs, synthesizers, MIDI and microphones, and the instruments played.</summary>
    public class TuneAudioVideo
    {
        private readonly IZContext _context;

        public TuneAudioVideo(IZContext context, TunePrefs prefs)
        {
            _context = context;
            Metronome = new MetronomeSynth(context.Log);
            Microphones = new MicrophoneManager(prefs);
            Instruments = new TuneInstruments(context);
            Midi = new MidiPorts(context.Log);
            Speakers.CurrentDevice = new BassNetSpeaker(context.Log, "Default output");
        }

        public MetronomeSynth Metronome { get; }

        /// <summary>The output's settings.</summary>
        public TuneUnityPrefs Prefs { get; } = new();

        public IMicrophoneManager Microphones { get; }

        public TuneInstruments Instruments { get; }

        public MidiPorts Midi { get; }

        public Speakers Speakers { get; } = new();

        /// <summary>Sounds prompts and listening; null until <see cref="LoadSynths"/>.</summary>
        public PromptSynth Prompt { get; private set; }

        /// <summary>Plays backings; null until <see cref="LoadSynths"/>.</summary>
        public BackingPlayer Backing { get; private set; }

        /// <summary>Loads the piano that prompts, backings and the on-screen keyboard sound on.</summary>
        public async UniTask LoadSynths(InstrumentSynthesizer piano)
        {
            Prompt = new PromptSynth(await Synthesizer.CreateSynth(_context, "prompt", piano, 1f));
            Backing = new BackingPlayer(await Synthesizer.CreateSynth(_context, "backing", piano, 0.7f));
            await Instruments.Keyboard.ChangeSynth(piano);
        }
    }
}
