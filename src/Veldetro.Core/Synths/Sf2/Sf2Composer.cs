/*
 * Builds one new preset at bank 0, program 0 from a list of parts. A part either carries raw PCM,
 * which becomes one zone, or points at a parsed preset, whose zones are clipped to the part's key
 * and velocity window, retuned and given envelope overrides. PCM for clipped zones is read through
 * the part's Sf2File and deduplicated by a SHA-256 digest, so identical data shares one array.
 * Millisecond envelope values become timecents, and Write serializes the finished preset through
 * Sf2Writer into a byte array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Veldetro.Core.Synths.Sf2
{
    public static class Sf2Composer
    {
        /// <summary>
        /// Every part adds zones to one shared preset, and the method throws ArgumentException when
        /// none result, which also happens for an empty parts list.
        /// </summary>
        public static Sf2Preset Compose(string name, IReadOnlyList<Sf2ComposerPart> parts)
        {
            // Names are cut to 20 characters, the same width Sf2File.Name reads for a stored name.
            var preset = new Sf2Preset { Name = Truncate(name, 20), Bank = 0, Preset = 0 };
            // Maps the base64 SHA-256 digest of decoded PCM to the first array seen with that
            // content, across all parts in this call.
            var samples = new Dictionary<string, short[]>(StringComparer.Ordinal);
            foreach (var part in parts)
            {
                var zone = part.Zone;
                // A part with its own PCM always becomes exactly one zone and never takes the
                // source-preset path.
                if (part.Pcm is not null) preset.Zones.Add(SampleZone(part));
                else
                {
                    foreach (var source in part.Preset.Zones)
                    {
                        // The output ranges are the intersection of the source zone and the part:
                        // source keys 36..72 with a part window of 60..96 give 60..72.
                        int keyLow = Math.Max(source.KeyLow, zone.KeyLow);
                        int keyHigh = Math.Min(source.KeyHigh, zone.KeyHigh);
                        int velocityLow = Math.Max(source.VelocityLow, zone.VelocityLow);
                        int velocityHigh = Math.Min(source.VelocityHigh, zone.VelocityHigh);
                        if (keyLow > keyHigh || velocityLow > velocityHigh) continue;   // fully outside
                        var output = Clone(source);
                        output.KeyLow = (byte)keyLow; output.KeyHigh = (byte)keyHigh;
                        output.VelocityLow = (byte)velocityLow; output.VelocityHigh = (byte)velocityHigh;
                        // Transpose and fine-tune cents are added to the source zone's own tuning
                        // rather than replacing it.
                        output.CoarseTune = source.CoarseTune + zone.Transpose;
                        output.FineTune = source.FineTune + zone.FineTuneCents;
                        // The sum is clamped to 0..1440, so a negative part value can lower the
                        // source attenuation no further than zero.
                        output.Attenuation = Math.Clamp(source.Attenuation + zone.AttenuationDb, 0, 1440);
                        // Each envelope time set on the part replaces the cloned value after
                        // conversion to timecents, and unset ones keep the source value.
                        if (zone.DelayMs is { } delay) output.Delay = Timecents(delay);
                        if (zone.AttackMs is { } attack) output.Attack = Timecents(attack);
                        if (zone.HoldMs is { } hold) output.Hold = Timecents(hold);
                        if (zone.DecayMs is { } decay) output.Decay = Timecents(decay);
                        // Sustain is a level, not a time, so it is clamped instead of converted.
                        if (zone.SustainDb is { } sustain) output.Sustain = Math.Clamp(sustain, 0, 1440);
                        if (zone.ReleaseMs is { } release) output.Release = Timecents(release);
                        // The source zone's sample start and end are read here; Clone copied them
                        // unchanged into the output.
                        var pcm = part.File.ReadSample(source);
                        var digest = Digest(pcm);
                        // Zones split from the same source sample decode identical PCM, so they
                        // end up sharing the earlier array.
                        if (samples.TryGetValue(digest, out var existing)) pcm = existing;
                        else samples[digest] = pcm;
                        output.Samples = pcm;
                        // Runs after the field copies, so exposed generators are written into the
                        // cloned Generators dictionary last.
                        ApplyExposed(zone, output);
                        preset.Zones.Add(output);
                    }
                }
            }
            // No source zone overlaps the requested key and velocity ranges: refuse the
            // split rather than return an empty preset.
            if (preset.Zones.Count == 0)
                throw new ArgumentException("No source zone lies inside the chosen ranges");
            return preset;
        }

        /// <summary>
        /// Turns a raw-PCM part into one zone spanning the whole array, rooted at the part's
        /// RootKey or else its OriginalPitch.
        /// </summary>
        private static Sf2Zone SampleZone(Sf2ComposerPart part)
        {
            var zone = part.Zone;
            var pcm = part.Pcm!;
            // A part with only one loop point counts as unlooped, with LoopMode 0 and the loop end
            // set to the PCM length.
            var looped = zone.LoopStart != null && zone.LoopEnd != null;
            var created = new Sf2Zone
            {
                KeyLow = zone.KeyLow, KeyHigh = zone.KeyHigh,
                VelocityLow = zone.VelocityLow, VelocityHigh = zone.VelocityHigh,
                RootKey = zone.RootKey ?? part.OriginalPitch,
                CoarseTune = zone.Transpose, FineTune = zone.FineTuneCents,
                Attenuation = Math.Clamp(zone.AttenuationDb, 0, 1440),
                LoopMode = looped ? 1 : 0,
                SampleStart = 0, SampleEnd = (uint)pcm.Length,
                LoopStart = looped ? (uint)zone.LoopStart!.Value : 0u,
                LoopEnd = looped ? (uint)zone.LoopEnd!.Value : (uint)pcm.Length,
                SampleRate = part.SampleRate, SampleName = Truncate(part.SampleName, 20),
                Samples = pcm, PitchCorrection = part.PitchCorrection
            };
            // Decoded extra generators go into the zone's dictionary first, so the typed envelope
            // fields can be seeded from them.
            var generators = SoundFontGenerators.Decode(zone.ExtraGenerators);
            foreach (var pair in generators) created.Generators[pair.Key] = pair.Value;
            // Values taken from extra generators are already in generator units and are stored
            // without conversion.
            if (generators.TryGetValue(SoundFontGenerators.Delay, out var delay)) created.Delay = delay;
            if (generators.TryGetValue(SoundFontGenerators.Attack, out var attack)) created.Attack = attack;
            if (generators.TryGetValue(SoundFontGenerators.Hold, out var hold)) created.Hold = hold;
            if (generators.TryGetValue(SoundFontGenerators.Decay, out var decay)) created.Decay = decay;
            if (generators.TryGetValue(SoundFontGenerators.Sustain, out var sustain)) created.Sustain = sustain;
            if (generators.TryGetValue(SoundFontGenerators.Release, out var release)) created.Release = release;
            // Flags 1 and 3 both loop during play; keep the additional release-time bit
            // when the sample-mode generator asks for it.
            if (looped && generators.TryGetValue(SoundFontGenerators.SampleModes, out var modes) && (modes & 3) == 3)
                created.LoopMode = 3;
            // The exposed envelope timing and sustain fields take precedence over extra generators.
            if (zone.DelayMs is { } delayMs) created.Delay = Timecents(delayMs);
            if (zone.AttackMs is { } attackMs) created.Attack = Timecents(attackMs);
            if (zone.HoldMs is { } holdMs) created.Hold = Timecents(holdMs);
            if (zone.DecayMs is { } decayMs) created.Decay = Timecents(decayMs);
            if (zone.SustainDb is { } sustainDb) created.Sustain = Math.Clamp(sustainDb, 0, 1440);
            if (zone.ReleaseMs is { } releaseMs) created.Release = Timecents(releaseMs);
            // Called last, so an exposed generator overwrites an extra generator with the same id.
            ApplyExposed(zone, created);
            return created;
        }

        /// <summary>
        /// Writes each descriptor's non-null value into the zone's Generators by id; a null value
        /// leaves any existing entry as it was.
        /// </summary>
        private static void ApplyExposed(SoundFontZoneInput input, Sf2Zone zone)
        {
            foreach (var generator in SoundFontZoneGenerator.All)
                if (generator.Get(input) is { } value) zone.Generators[generator.Id] = value;
        }

        /// <summary>
        /// Collects Sf2Writer's output in memory and returns it as one array, with info passed
        /// along to the writer.
        /// </summary>
        public static byte[] Write(Sf2Preset preset, IDictionary<string, string> info)
        {
            using var output = new MemoryStream();
            Sf2Writer.Write(output, preset, info);
            return output.ToArray();
        }

        /// <summary>
        /// Computes 1200·log2(ms/1000) clamped to -12000..8000: 1000 ms gives 0, 500 ms gives -1200
        /// and 10 ms gives -7973. Zero, negative values and 1 ms all map to -12000, which also
        /// keeps the logarithm away from zero.
        /// </summary>
        public static int Timecents(int milliseconds) =>
            milliseconds <= 1 ? -12000 :
                Math.Clamp((int)Math.Round(1200 * Math.Log(milliseconds / 1000.0, 2)), -12000, 8000);

        /// <summary>
        /// Copies every zone field except Samples, which Compose sets afterwards; Generators is a
        /// fresh dictionary, so edits to the copy leave the source zone's generators alone.
        /// </summary>
        private static Sf2Zone Clone(Sf2Zone source) => new()
        {
            KeyLow = source.KeyLow, KeyHigh = source.KeyHigh, VelocityLow = source.VelocityLow,
            VelocityHigh = source.VelocityHigh, RootKey = source.RootKey, CoarseTune = source.CoarseTune,
            FineTune = source.FineTune, PitchCorrection = source.PitchCorrection,
            LoopMode = source.LoopMode, Attenuation = source.Attenuation, Delay = source.Delay,
            Attack = source.Attack, Hold = source.Hold, Decay = source.Decay, Sustain = source.Sustain,
            Release = source.Release, SampleStart = source.SampleStart, SampleEnd = source.SampleEnd,
            LoopStart = source.LoopStart, LoopEnd = source.LoopEnd, SampleRate = source.SampleRate,
            SampleName = source.SampleName, SampleType = source.SampleType, SampleLink = source.SampleLink,
            Generators = new Dictionary<ushort, short>(source.Generators)
        };

        // Splitting across keys/velocities reads the same source PCM for every part.
        // Identical decoded samples share one in-memory array, keyed by a hash of the data.
        private static string Digest(short[] pcm)
        {
            // Each 16-bit sample becomes two bytes in memory order, so the hash covers the exact
            // array content.
            var bytes = new byte[pcm.Length * 2];
            Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
            using var sha = SHA256.Create();
            return Convert.ToBase64String(sha.ComputeHash(bytes));
        }

        /// <summary>
        /// Slices by UTF-16 characters, not by bytes.
        /// </summary>
        private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max];
    }
}
