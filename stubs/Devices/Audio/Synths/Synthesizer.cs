// Stand-in for a synthesizer voice on the sound device: nothing is heard; each note pressed and released is
// recorded with the audio clock's time and velocity, and logged.
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using UnityEngine;
using Veldetro.Core.Synths;

namespace Audio.Synths
{
    public class Synthesizer : IDisposable
    {
        private readonly IZContext _context;

        private Synthesizer(IZContext context, string id)
        {
            _context = context;
            Id = id;
        }

        /// <summary>Every synthesizer the device was asked to load, in order.</summary>
        public static List<Synthesizer> Created { get; } = new();

        public string Id { get; }
        public bool IsDisposed { get; private set; }

        /// <summary>Every note: when (audio clock), pitch, channel, velocity (0 for a release).</summary>
        public List<(double Time, int Pitch, int Channel, int Velocity)> Notes { get; } = new();

        public static UniTask<Synthesizer> CreateSynth(IZContext context, string id, InstrumentSynthesizer synth, float volume)
        {
            context.Log.Information("[SYNTH] load {id}: {files} at volume {volume}", id, string.Join(", ", synth.Sections.ConvertAll(s => s.SynthFileId)), volume);
            var created = new Synthesizer(context, id);
            Created.Add(created);
            return new UniTask<Synthesizer>(System.Threading.Tasks.Task.FromResult(created));
        }

        public void PressNote(int pitch, int channel, int velocity) => Note(pitch, channel, velocity);

        public void ReleaseNote(int pitch, int channel) => Note(pitch, channel, 0);

        private void Note(int pitch, int channel, int velocity)
        {
            if (IsDisposed) throw new ObjectDisposedException(Id);
            Notes.Add((AudioSettings.dspTime, pitch, channel, velocity));
            _context.Log.Information("[SYNTH] {id} note {pitch} ch {channel} velocity {velocity}", Id, pitch, channel, velocity);
        }

        public void Dispose() => IsDisposed = true;
    }
}
