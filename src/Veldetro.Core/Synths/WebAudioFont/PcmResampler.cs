/*
 * Lowers the sample rate of 16-bit PCM with a Hann-windowed sinc filter. Each output sample is a
 * weighted average of nearby input samples. Dividing by the summed weights keeps a constant signal
 * constant, even at the array edges where the window is cut off.
 */
using System;

namespace Veldetro.Core.Synths.WebAudioFont;

public static class PcmResampler {
  const int ZeroCrossings = 8;

  public static short[] Downsample(short[] pcm, uint fromRate, uint toRate) {
    if (pcm == null) throw new ArgumentNullException(nameof(pcm));
    if (fromRate == 0 || toRate == 0) throw new ArgumentException("Sample rates must be positive");
    // Equal or higher target rates are not resampled; the input is returned as a copy.
    if (toRate >= fromRate || pcm.Length == 0) return (short[])pcm.Clone();
    var ratio = (double)toRate / fromRate;
    var length = Math.Max(1, (int)Math.Round(pcm.Length * ratio));
    // The filter reaches ZeroCrossings lobes of the stretched sinc on each side. For example,
    // 44100→22050 gives a ratio of 0.5, so the radius is 16. Output i is centred on source 2i and
    // reads inputs 2i−15 through 2i+16.
    var radius = (int)Math.Ceiling(ZeroCrossings / ratio);
    var result = new short[length];
    for (var i = 0; i < length; i++) {
      var position = i / ratio;
      var first = (int)Math.Floor(position) - radius + 1;
      var last = (int)Math.Floor(position) + radius;
      var total = 0.0;
      var weights = 0.0;
      for (var source = Math.Max(0, first); source <= Math.Min(pcm.Length - 1, last); source++) {
        var x = (position - source) * ratio;
        var sinc = x == 0 ? 1 : Math.Sin(Math.PI * x) / (Math.PI * x);
        var window = 0.5 + 0.5 * Math.Cos(Math.PI * (position - source) / (radius + 1));
        var weight = sinc * window;
        total += pcm[source] * weight;
        weights += weight;
      }
      var value = weights == 0 ? 0 : total / weights;
      // The result is rounded and clamped to the short range, because filter overshoot can exceed
      // it.
      result[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(value)));
    }
    return result;
  }
}
