/*
 * Ties an input device to an optional synthesizer. Notes from the current input are routed to
 * Sound, which plays them on Synth while one is loaded.
 */
using Audio.Synths;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Veldetro.Core.Recording;
using Veldetro.Core.Synths;
using Veldetro.Midi.Recording;

namespace Audio.Instruments
{
    /// <summary>An instrument the musician plays: its input device and, when it has no sound of its own, the synthesizer
    /// its keys sound on.</summary>
    public class InstrumentDevice
    {
        private readonly IZContext _context;
        private IRecordingInputDevice _input;

        public InstrumentDevice(IZContext context, IRecordingInputDevice input, bool usesSynth)
        {
            _context = context;
            UsesSynth = usesSynth;
            MidiInputDevice = input;
        }

        /// <summary>
        /// The name falls back to the on-screen piano while no input is set.
        /// </summary>
        public string Name => MidiInputDevice?.DeviceName ?? "On-screen piano";

        public IRecordingInputDevice MidiInputDevice
        {
            get => _input;
            set
            {
                // The old input is unsubscribed first, so a replaced device no longer sounds here.
                if (_input != null) _input.NoteReceived -= Sound;
                _input = value;
                if (_input != null) _input.NoteReceived += Sound;
            }
        }

        public bool UsesSynth { get; }

        public Synthesizer Synth { get; private set; }

        public bool IsLoadingSynth { get; private set; }

        public async UniTask ChangeSynth(InstrumentSynthesizer synth)
        {
            IsLoadingSynth = true;
            try
            {
                // The new synth is loaded before the old one is disposed, so notes keep sounding
                // during the load; a null synth only clears it.
                var loaded = synth == null ? null : await Synthesizer.CreateSynth(_context, Name, synth, 1f);
                Synth?.Dispose();
                Synth = loaded;
            }
            finally
            {
                // The flag is reset in finally so a failed load does not leave it set; the old
                // Synth then stays.
                IsLoadingSynth = false;
            }
        }

        private void Sound(PlayedNote note, bool pressed)
        {
            // With no synth loaded, notes are ignored; otherwise they play on channel 0.
            if (Synth == null) return;
            if (pressed) Synth.PressNote(note.Midi, 0, note.Velocity);
            else Synth.ReleaseNote(note.Midi, 0);
        }
    }
}
