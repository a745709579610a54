using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Veldetro.Core.Sounds.Backing;

namespace Audio.Synths
{
    /// <summary>Plays the backing of an attempt on a synthesizer: each cue held for its length, all released on demand.</summary>
    public class BackingPlayer
    {
        private readonly Synthesizer _synth;
        private readonly HashSet<int> _held = new();

        public BackingPlayer(Synthesizer synth)
        {
            _synth = synth;
        }

        /// <summary>Readies a new plan: what still sounds from the last one is released.</summary>
        public UniTask Prepare(BackingPlan plan)
        {
            ReleaseAll();
            return UniTask.CompletedTask;
        }

        public void Play(IEnumerable<BackingCue> cues)
        {
            foreach (var cue in cues)
            {
                _synth.PressNote(cue.Midi, 1, cue.Velocity);
                _held.Add(cue.Midi);
                Release(cue).Forget();
            }
        }

        private async UniTask Release(BackingCue cue)
        {
            await UniTask.Delay(System.TimeSpan.FromSeconds(cue.DurationSeconds));
            if (_held.Remove(cue.Midi)) _synth.ReleaseNote(cue.Midi, 1);
        }

        public void ReleaseAll()
        {
            foreach (var midi in _held.ToList()) _synth.ReleaseNote(midi, 1);
            _held.Clear();
        }
    }
}
