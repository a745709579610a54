using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Veldetro.Core.Songs;
using Veldetro.Core.Synths.Sf2;
using Veldetro.Core.Synths.WebAudioFont;

namespace Veldetro.Core.Synths;

/// <summary>One recorded sample as handed to the preview build.</summary>
public sealed class SoundFontPreviewSample
{
    public short[] Pcm { get; set; } = [];
    public uint SampleRate { get; set; }
    public byte OriginalPitch { get; set; } = 60;
    public sbyte PitchCorrection { get; set; }
    public string Name { get; set; } = "Sample";
}

/// <summary>Builds a playable preview preset from draft zones and recorded samples through
/// <see cref="Sf2Composer"/> and <see cref="WebAudioFontMapper"/>, and reduces recorded PCM
/// to the peak outline drawn over it.</summary>
public static class SoundFontPreview
{
    /// <summary>The draft as it would play: one part per zone that names a sample, composed
    /// into a file with the given name and mapped into a preset.</summary>
    public static WebAudioFontPreset Build(string name, InstrumentCategory category, IEnumerable<SoundFontZoneInput> zones, IReadOnlyDictionary<string, SoundFontPreviewSample> samples)
    {
        // Zones without a sample are left out of the preview.
        List<Sf2ComposerPart> parts = zones
            .Where(z => z.SampleId != null)
            .Select(z =>
            {
                // Throws KeyNotFoundException when a zone names a sample absent from the
                // dictionary.
                SoundFontPreviewSample sample = samples[z.SampleId!];
                return new Sf2ComposerPart
                {
                    Zone = z,
                    Pcm = sample.Pcm,
                    SampleRate = sample.SampleRate,
                    SampleName = sample.Name,
                    OriginalPitch = sample.OriginalPitch,
                    PitchCorrection = sample.PitchCorrection
                };
            })
            .ToList();

        Sf2Preset composed = Sf2Composer.Compose(name, parts);
        // INAM is the SoundFont INFO chunk for the bank name.
        byte[] sf2 = Sf2Composer.Write(composed, new Dictionary<string, string> { ["INAM"] = name });
        // The preset is mapped back from the written bytes, so the preview plays what those bytes
        // hold rather than the draft objects.
        return Web(sf2, category);
    }

    /// <summary>Maps .sf2 bytes into a preset from the file's first preset.</summary>
    public static WebAudioFontPreset Web(byte[] sf2, InstrumentCategory category)
    {
        using MemoryStream stream = new(sf2, writable: false);
        Sf2File file = Sf2File.Read(stream);
        // Only the first preset is mapped, and a file with no presets throws here.
        return WebAudioFontMapper.MapPcm(file, file.Presets[0], category, 22050u);
    }

    /// <summary>The serialized size of the preset, one UTF-8 pass over its emitted text.</summary>
    public static int Bytes(WebAudioFontPreset preset) => System.Text.Encoding.UTF8.GetByteCount(preset.Emit("preview"));

    /// <summary>True when the written instrument differs from the authored file: dropped layers
    /// and/or a coarsened timebase.</summary>
    public static bool Thinned(WebAudioFontPreset preset) => preset.DroppedLayers > 0 || preset.ThinningInterval > 1;

    /// <summary>The nearest rising zero crossing within <paramref name="window"/> frames of
    /// <paramref name="frame"/>, or the frame itself when there is none.</summary>
    public static uint SnapToZeroCrossing(short[] pcm, uint frame, int window = 1024)
    {
        // With fewer than two frames there is no pair of frames to cross between.
        if (pcm.Length < 2) return frame;

        // The frame is clamped to the last frame only for the search; when nothing is found, the
        // unclamped frame is returned.
        int start = (int)Math.Min(frame, (uint)(pcm.Length - 1));
        // Searches outward from start, and at equal distance the earlier frame wins: crossings at
        // start-3 and start+3 give start-3. A crossing is the first non-negative frame after a
        // negative one.
        for (int offset = 0; offset <= window; offset++)
            foreach (int candidate in new[] { start - offset, start + offset })
                if (candidate >= 1 && candidate < pcm.Length && pcm[candidate - 1] < 0 && pcm[candidate] >= 0)
                    return (uint)candidate;

        return frame;
    }

    /// <summary>Min/max per display column, normalized to [-1, 1].</summary>
    public static List<(float Low, float High)> Peaks(short[] pcm, int columns)
    {
        // Math.Max keeps a negative column count from throwing in the list constructor.
        List<(float Low, float High)> peaks = new(Math.Max(0, columns));
        if (pcm.Length == 0 || columns <= 0) return peaks;

        for (int column = 0; column < columns; column++)
        {
            // Long arithmetic keeps column times length from overflowing int. For 10 frames and 4
            // columns the ranges are [0,2), [2,5), [5,7) and [7,10).
            int start = (int)((long)column * pcm.Length / columns);
            // Each column covers at least one frame, so with more columns than frames,
            // neighbouring columns repeat frames: 2 frames in 4 columns give frames 0, 0, 1, 1.
            int end = (int)Math.Max(start + 1, (long)(column + 1) * pcm.Length / columns);
            short low = short.MaxValue, high = short.MinValue;
            for (int frame = start; frame < end && frame < pcm.Length; frame++)
            {
                if (pcm[frame] < low) low = pcm[frame];
                if (pcm[frame] > high) high = pcm[frame];
            }
            // Dividing by 32768 maps -32768 to exactly -1 and 32767 to just under 1.
            peaks.Add((low / 32768f, high / 32768f));
        }
        return peaks;
    }
}
