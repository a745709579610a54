// Stand-in for the metronome's sound device: nothing is heard; each tick it is asked to sound (now, or scheduled
// on the audio clock) is recorded with the audio clock's time and logged.
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Serilog;
using UnityEngine;

namespace Audio.Synths
{
    public class MetronomeSynth
    {
        private readonly ILogger _log;

        public MetronomeSynth(ILogger log)
        {
            _log = log;
        }

        /// <summary>Every tick sounded: when (audio clock), its accent, whether it is a subdivision, and how loud.</summary>
        public List<(double Time, int Accent, bool Subdivision, double Volume)> Played { get; } = new();

        /// <summary>Beats scheduled on the audio clock, not yet cancelled: when each sounds.</summary>
        public List<double> Scheduled { get; } = new();

        /// <summary>Schedules a beat at <paramref name="start"/> plus each offset (seconds of the audio clock).</summary>
        public void ScheduleBeats(double start, IReadOnlyList<double> offsets)
        {
            lock (Scheduled) Scheduled.AddRange(System.Linq.Enumerable.Select(offsets, o => start + o));
            _log.Information("[METRONOME] scheduled {count} beats from {start:0.000}", offsets.Count, start);
        }

        public void CancelScheduledBeats()
        {
            lock (Scheduled) Scheduled.RemoveAll(t => t > AudioSettings.dspTime);
        }

        public UniTask PlayTick(int accent, bool subdivision, double volume)
        {
            var tick = (AudioSettings.dspTime, accent, subdivision, volume);
            lock (Played) Played.Add(tick);
            _log.Information("[METRONOME] tick accent={accent} sub={sub} volume={volume:0.00} at {time:0.000}", accent, subdivision, volume, tick.Item1);
            return UniTask.CompletedTask;
        }
    }
}
