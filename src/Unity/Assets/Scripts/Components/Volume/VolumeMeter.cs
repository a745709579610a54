/*
 * Sets the length of a level bar of fixed thickness, as a percentage, from a buffer of 16-bit PCM.
 * The constructor starts the bar at zero by passing an empty buffer.
 */
using System;
using IZ.Core.Contexts;
using Lib.Behaviours;
using UnityEngine.UIElements;

namespace Components.Volume
{
    /// <summary>A bar as loud as the last audio heard: its 16-bit PCM's RMS level, from -60 dBFS (empty) to 0 dBFS (full).</summary>
    public class VolumeMeter : TuneUiController
    {
        private readonly VisualElement _level = new() { name = "level", style = { backgroundColor = new UnityEngine.Color(0.2f, 0.7f, 0.3f) } };
        private readonly bool _vertical;

        public VolumeMeter(IZContext context, VisualElement root, bool vertical) : base(context, root)
        {
            _vertical = vertical;
            if (vertical) _level.style.width = 8;
            else _level.style.height = 8;
            root.Add(_level);
            UpdateVolume(Array.Empty<byte>());
        }

        public void UpdateVolume(byte[] pcm)
        {
            double sum = 0;
            // An odd trailing byte is ignored, and samples are read in the machine's byte order.
            int samples = pcm.Length / 2;
            for (int i = 0; i < samples; i++)
            {
                double sample = BitConverter.ToInt16(pcm, i * 2) / 32768.0;
                sum += sample * sample;
            }
            double rms = samples == 0 ? 0 : Math.Sqrt(sum / samples);
            // For example, a full-scale sine has an RMS near 0.707, about -3 dBFS, so (57/60)*100
            // rounds to a 95% bar; silence or an empty buffer gives -60 dBFS and 0%.
            double decibels = rms <= 0 ? -60 : Math.Max(-60, 20 * Math.Log10(rms));
            var length = Length.Percent((float)Math.Round((decibels + 60) / 60 * 100));
            if (_vertical) _level.style.height = length;
            else _level.style.width = length;
        }
    }
}
