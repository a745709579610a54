using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Songs.Scores.Changes;

namespace Audio.Synths
{
    /// <summary>Sounds the notes the app plays to the musician (prompts, listening, ear training) on a synthesizer.</summary>
    public class PromptSynth
    {
        public const int Velocity = 80;
        private readonly Synthesizer _synth;
        private readonly List<(int Midi, object Note)> _held = new();  // each sounding note: its pitch, and itself

        public PromptSynth(Synthesizer synth)
        {
            _synth = synth;
        }

        /// <summary>Sounds the notes together, each for its written length at <paramref name="tempo"/>.</summary>
        public async UniTask PlayNotesParallel(ScoreTempo tempo, CancellationToken cancellation, params Note[] notes)
        {
            // Rests, which have no pitch, are not sounded.
            var sounded = notes.Where(n => n.Pitch != null).ToArray();
            // Seconds = ticks / ticks per beat × time per beat. For example, 960 ticks at 480 per
            // beat and 0.5 s a beat gives 1 s.
            await UniTask.WhenAll(sounded.Select(n => PlayMidiAsync(n.Pitch.Midi,
                TimeSpan.FromSeconds((double)(n.Duration / tempo.TicksPerBeat * tempo.TimePerBeat)), Velocity, cancellation)).ToArray());
        }

        /// <summary>Sounds one MIDI note for <paramref name="duration"/> (released early when cancelled).</summary>
        public async UniTask PlayMidiAsync(int midi, TimeSpan duration, int velocity, CancellationToken cancellation)
        {
            _synth.PressNote(midi, 0, velocity);
            // A fresh object makes each press its own entry, so two presses of one pitch are
            // removed separately.
            var held = (midi, new object());
            _held.Add(held);
            try
            {
                await UniTask.Delay(duration, cancellationToken: cancellation);
            }
            finally
            {
                // Releases only if this press is still held and no other press of the pitch
                // remains. After ReleaseAll, the removal fails and nothing is released twice.
                if (_held.Remove(held) && !_held.Any(h => h.Midi == midi)) _synth.ReleaseNote(midi, 0);
            }
        }

        public void ReleaseAll()
        {
            // Releases each pitch once, however many presses hold it.
            foreach (var midi in _held.Select(h => h.Midi).Distinct().ToList()) _synth.ReleaseNote(midi, 0);
            _held.Clear();
        }
    }
}
