/*
 * Turns an SF2 preset into the player's zone list. MapPcm groups the preset's zones by exact key
 * range, keeps one velocity layer per range and passes that layer's first zone to MapZone. MapZone
 * reads the PCM, downsamples it when the zone's rate is above the limit and records the largest
 * thinning ratio on the shared result. It then packs pitch, loop points and the Envelope steps
 * into the zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldetro.Core.Songs;
using Veldetro.Core.Synths.Sf2;

namespace Veldetro.Core.Synths.WebAudioFont;

/// <summary>Maps a parsed SF2 preset onto the WebAudioFont player's preset form.</summary>
public static class WebAudioFontMapper {
  const int PreferredVelocity = 100;

  /// <summary>One zone per key range (the layer that <see cref="PreferredVelocity"/> plays, else the loudest);
  /// PCM above <paramref name="rate"/> is downsampled to it. Percussion plays one-shot, without loops.</summary>
  public static WebAudioFontPreset MapPcm(Sf2File file, Sf2Preset preset, InstrumentCategory category, uint rate) {
    var result = new WebAudioFontPreset();
    // Ranges that overlap but are not identical stay separate zones, sorted by their low key.
    foreach (var keys in preset.Zones.GroupBy(z => (z.KeyLow, z.KeyHigh)).OrderBy(g => g.Key.KeyLow)) {
      var layers = keys.GroupBy(z => (z.VelocityLow, z.VelocityHigh)).ToList();
      // For example, layers 0-63 and 64-127 keep 64-127. With 0-63 and 64-90 no layer holds 100,
      // so 64-90, the one with the highest top, is kept.
      var kept = layers.FirstOrDefault(l => l.Key.VelocityLow <= PreferredVelocity && PreferredVelocity <= l.Key.VelocityHigh)
        ?? layers.OrderByDescending(l => l.Key.VelocityHigh).First();
      result.DroppedLayers += layers.Count - 1;
      // Only the kept layer's first zone is mapped. DroppedLayers counts layers, not zones.
      result.Zones.Add(MapZone(file, kept.First(), preset.Preset, category, rate, result));
    }
    return result;
  }

  static WebAudioFontZone MapZone(Sf2File file, Sf2Zone zone, int program, InstrumentCategory category, uint rate, WebAudioFontPreset preset) {
    var pcm = file.ReadSample(zone);
    var sampleRate = zone.SampleRate;
    if (sampleRate > rate) {
      // 44100 Hz against a 22050 limit gives 2, and the largest ratio over all zones stays.
      preset.ThinningInterval = Math.Max(preset.ThinningInterval, (double)sampleRate / rate);
      pcm = PcmResampler.Downsample(pcm, sampleRate, rate);
      sampleRate = rate;
    }
    // Loop points are kept only for loop modes 1 and 3 and only outside percussion; otherwise both
    // are 0.
    var looped = zone.LoopMode is 1 or 3 && category != InstrumentCategory.Percussion;
    var bytes = new byte[pcm.Length * 2];
    Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
    // Pitch is in cents: root key 60 with correction 5 gives 5995. Loop offsets divide by the
    // zone's own rate, so 22050 frames past the start at 44100 Hz stay 0.5 s after downsampling.
    return new WebAudioFontZone {
      Midi = program,
      OriginalPitch = zone.RootKey * 100 - zone.PitchCorrection,
      KeyRangeLow = zone.KeyLow,
      KeyRangeHigh = zone.KeyHigh,
      LoopStart = looped ? (zone.LoopStart - zone.SampleStart) / (double)zone.SampleRate : 0,
      LoopEnd = looped ? (zone.LoopEnd - zone.SampleStart) / (double)zone.SampleRate : 0,
      CoarseTune = zone.CoarseTune,
      FineTune = zone.FineTune,
      SampleRate = sampleRate,
      Ahdsr = Envelope(zone),
      Sample = Convert.ToBase64String(bytes),
    };
  }

  // Delay, attack, hold and decay as ramps; attenuation scales the whole envelope.
  static List<WebAudioFontEnvelopeStep> Envelope(Sf2Zone zone) {
    // 0 timecents gives 1 s and -1200 gives 0.5 s.
    static double Seconds(int timecents) => Math.Pow(2, timecents / 1200.0);
    // Values are centibels clamped to 0-1440, so 200 gives a peak of 0.1. Sustain attenuates
    // further from the peak.
    var peak = Math.Pow(10, -Math.Clamp(zone.Attenuation, 0, 1440) / 200.0);
    var sustain = peak * Math.Pow(10, -Math.Clamp(zone.Sustain, 0, 1440) / 200.0);
    return new List<WebAudioFontEnvelopeStep> {
      new() { Duration = Seconds(zone.Delay), Volume = 0 },
      new() { Duration = Seconds(zone.Attack), Volume = peak },
      new() { Duration = Seconds(zone.Hold), Volume = peak },
      new() { Duration = Seconds(zone.Decay), Volume = sustain },
    };
  }
}
