using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Veldetro.Core.Sounds.Backing;

namespace Audio.Synths
{
    /// <summary>Plays the backing of an attempt on its own synthesizer: each cue held for its length, all released on demand.</summary>
    public class BackingPlayer
    {
        private readonly PromptSynth _voice;

        public BackingPlayer(Synthesizer synth)
        {
            _voice = new PromptSynth(synth);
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
                _voice.PlayMidiAsync(cue.Midi, TimeSpan.FromSeconds(cue.DurationSeconds), cue.Velocity, CancellationToken.None).Forget();
        }

        public void ReleaseAll() => _voice.ReleaseAll();
    }
}
