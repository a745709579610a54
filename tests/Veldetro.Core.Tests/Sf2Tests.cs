/*
 * Round-trips SoundFont 2 banks through Sf2Composer, Sf2Writer and Sf2File.Read and checks what
 * survives in each zone. A recording enters as an Sf2ComposerPart that carries its PCM. A split
 * part instead points at a preset inside an already read file, whose zones are clipped to the
 * part's ranges. Broken banks are made by cutting or patching the bytes of a written one, and each
 * failure must name the chunk where it was found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Veldetro.Core.Songs;
using Veldetro.Core.Synths;
using Veldetro.Core.Synths.Sf2;
using Xunit;

namespace Veldetro.Core.Tests;

public class Sf2Tests
{
    /// <summary>
    /// A sine of amplitude 8000, well inside 16-bit range, so repeated calls give identical samples
    /// for comparing written and read PCM.
    /// </summary>
    internal static short[] Tone(int frames, double hz = 440, uint rate = 44100) =>
        Enumerable.Range(0, frames).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * hz * i / rate))).ToArray();

    /// <summary>
    /// OriginalPitch 62 and PitchCorrection -3 are fixed so that the read zone's RootKey and
    /// PitchCorrection can be checked against them.
    /// </summary>
    internal static Sf2ComposerPart Recorded(SoundFontZoneInput zone, short[] pcm, uint rate = 44100) =>
        new() { Zone = zone, Pcm = pcm, SampleRate = rate, SampleName = "rec", OriginalPitch = 62, PitchCorrection = -3 };

    static Sf2File Read(byte[] bytes) => Sf2File.Read(new MemoryStream(bytes));

    /// <summary>
    /// Writes the presets into memory and returns the whole bank as bytes.
    /// </summary>
    static byte[] Bank(params Sf2Preset[] presets)
    {
        var stream = new MemoryStream();
        Sf2Writer.Write(stream, presets);
        return stream.ToArray();
    }

    [Fact]
    public void ComposedRecordingIsReadBackWithItsZone()
    {
        var zone = new SoundFontZoneInput { KeyLow = 40, KeyHigh = 80, Transpose = 2, AttackMs = 500, LoopStart = 100, LoopEnd = 900, Pan = -250 };
        var preset = Sf2Composer.Compose("Recorded instrument name", [Recorded(zone, Tone(1000))]);
        var bytes = Sf2Composer.Write(preset, new Dictionary<string, string> { ["INAM"] = "Bank" });
        // The loop after this read walks the INFO list. Bytes 16–19 hold the LIST size counted
        // from byte 20, so the list ends at 20 plus that size, and the first sub-chunk header sits
        // at 24, after the "INFO" tag. Each step skips the 8-byte id and size plus the body, which
        // reaches the next header only because every size is even.
        var file = Read(bytes);
        // Other SoundFont readers refuse an INFO sub-chunk of odd size.
        for (int at = 24, end = 20 + BitConverter.ToInt32(bytes, 16); at < end; at += 8 + BitConverter.ToInt32(bytes, at + 4))
            Assert.Equal(0, BitConverter.ToInt32(bytes, at + 4) % 2);

        Assert.Equal("Bank", file.Info["INAM"]);
        var read = Assert.Single(file.Presets);
        // The 24-character name comes back as "Recorded instrument": the first 20 characters
        // without their trailing space.
        Assert.Equal("Recorded instrument", read.Name);
        var z = Assert.Single(read.Zones);
        Assert.Equal((40, 80, 62, 2, -3), (z.KeyLow, z.KeyHigh, z.RootKey, z.CoarseTune, z.PitchCorrection));
        // Loop points are given relative to the sample and read back as absolute positions, hence
        // the subtraction of SampleStart.
        Assert.Equal((1, 100u, 900u), (z.LoopMode, z.LoopStart - z.SampleStart, z.LoopEnd - z.SampleStart));
        Assert.Equal(Sf2Composer.Timecents(500), z.Attack);
        // The zone's Pan of -250 is expected in generator slot 17.
        Assert.Equal(-250, z.Generators[17]);
        Assert.Equal(Tone(1000), file.ReadSample(z));
        // ContiguousRange reports the single zone's span of keys 40 to 80.
        Assert.Equal((40, 80), read.ContiguousRange());
    }

    [Fact]
    public void SplittingSourcePresetsClipsZonesAndSharesPcm()
    {
        // The low zone covers keys up to 59 and the high zone starts at 60; the high zone already
        // carries an attenuation of 100.
        var low = new Sf2Zone { KeyHigh = 59, Samples = Tone(400), SampleEnd = 400 };
        var high = new Sf2Zone { KeyLow = 60, Samples = Tone(500, 880), SampleEnd = 500, Attenuation = 100 };
        var source = Read(Bank(new Sf2Preset { Name = "Source", Zones = [low, high] }));
        var part = new Sf2ComposerPart
        {
            Zone = new SoundFontZoneInput { KeyLow = 50, KeyHigh = 70, VelocityLow = 10, Transpose = -12, AttenuationDb = 50, SustainDb = 2000 },
            Preset = source.Presets[0], File = source
        };

        // Composing the same part twice gives two copies of the two clipped zones.
        var preset = Sf2Composer.Compose("Split", [part, part]);

        Assert.Equal(4, preset.Zones.Count);
        // The part's range of 50–70 clips the source zones to 50–59 and 60–70.
        Assert.Equal([(50, 59), (60, 70)], preset.Zones.Take(2).Select(z => ((int)z.KeyLow, (int)z.KeyHigh)));
        // Every zone takes the part's VelocityLow and Transpose, and the SustainDb of 2000 is
        // expected to come out as 1440.
        Assert.All(preset.Zones, z => Assert.Equal((10, -12, 1440), (z.VelocityLow, z.CoarseTune, z.Sustain)));
        // The part's attenuation of 50 adds to each source zone's own: 0+50 and 100+50.
        Assert.Equal([50, 150], preset.Zones.Take(2).Select(z => z.Attenuation));
        // The second copy reuses the first copy's sample array. After writing and reading back,
        // the fourth zone still holds the 880 Hz tone.
        Assert.Same(preset.Zones[0].Samples, preset.Zones[2].Samples);
        var back = Read(Sf2Composer.Write(preset, new Dictionary<string, string>()));
        Assert.Equal(4, back.Presets[0].Zones.Count);
        Assert.Equal(Tone(500, 880), back.ReadSample(back.Presets[0].Zones[3]));

        // The part is changed in place, so the new key range 100–110 and the inverted velocity
        // range 10 to 5 both apply to the next Compose call.
        part.Zone.KeyLow = 100; part.Zone.KeyHigh = 110; part.Zone.VelocityHigh = 5;
        Assert.Throws<ArgumentException>(() => Sf2Composer.Compose("Outside", [part]));
    }

    [Fact]
    public void ExtraGeneratorsAndReleaseLoopModeReachTheZone()
    {
        // ExtraGenerators holds id:value pairs separated by semicolons. With AttackMs null, the
        // pair for 34 sets Attack, 8 lands in Generators[8] and 54 sets LoopMode.
        var zone = new SoundFontZoneInput { LoopStart = 10, LoopEnd = 20, ExtraGenerators = "8:9000;34:-1200;54:3", AttackMs = null, ReleaseMs = 2000 };
        var z = Sf2Composer.Compose("x", [Recorded(zone, Tone(50))]).Zones[0];
        Assert.Equal((9000, -1200, 3, Sf2Composer.Timecents(2000)), (z.Generators[8], z.Attack, z.LoopMode, z.Release));
        // One millisecond is pinned to -12000 timecents.
        Assert.Equal(-12000, Sf2Composer.Timecents(1));
    }

    [Fact]
    public void WriterRefusesZonesItCannotWrite()
    {
        // Refused in turn: a zone with no samples, a root key of 200, and a loop ending at 50 in a
        // ten-frame sample.
        Assert.Throws<ArgumentException>(() => Bank(new Sf2Preset { Zones = [new Sf2Zone()] }));
        Assert.Throws<ArgumentException>(() => Bank(new Sf2Preset { Zones = [new Sf2Zone { Samples = Tone(10), RootKey = 200 }] }));
        Assert.Throws<ArgumentException>(() => Bank(new Sf2Preset { Zones = [new Sf2Zone { Samples = Tone(10), LoopMode = 1, LoopStart = 5, LoopEnd = 50 }] }));
    }

    [Theory]
    [InlineData(0, "RIFF")]
    [InlineData(4, "RIFF")]
    [InlineData(11, "RIFF")]
    [InlineData(2000, "RIFF")]
    public void TruncatedBankNamesTheChunk(int length, string chunk)
    {
        // The PCM alone takes 4000 bytes, so every cut length, 2000 included, leaves the bank
        // short, and each error is expected to name the outer RIFF chunk.
        var bytes = Bank(new Sf2Preset { Zones = [new Sf2Zone { Samples = Tone(2000), SampleEnd = 2000 }] });
        var error = Assert.Throws<Sf2FormatException>(() => Read(bytes[..length]));
        Assert.Equal(chunk, error.Chunk);
    }

    [Fact]
    public void MalformedTablesNameTheirChunk()
    {
        var bytes = Bank(new Sf2Preset { Zones = [new Sf2Zone { Samples = Tone(20), SampleEnd = 20 }] });
        // Writes bytes into the body of the first chunk whose id occurs in the file, 8 bytes past
        // the id to skip it and its size field. ASCII decoding gives one character per byte, so
        // the string index equals the byte offset.
        byte[] Patch(string id, int offset, params byte[] value)
        {
            var copy = (byte[])bytes.Clone();
            var at = System.Text.Encoding.ASCII.GetString(copy).IndexOf(id, StringComparison.Ordinal);
            value.CopyTo(copy, at + 8 + offset);
            return copy;
        }
        // Overwrites the chunk id itself, so the reader no longer finds the chunk under its name.
        byte[] Renamed(string id, string to)
        {
            var copy = (byte[])bytes.Clone();
            var at = System.Text.Encoding.ASCII.GetString(copy).IndexOf(id, StringComparison.Ordinal);
            System.Text.Encoding.ASCII.GetBytes(to).CopyTo(copy, at);
            return copy;
        }

        Assert.Equal("shdr", Assert.Throws<Sf2FormatException>(() => Read(Renamed("shdr", "xxxx"))).Chunk);
        // The form type belongs to the RIFF header, so replacing "sfbk" is blamed on RIFF.
        Assert.Equal("RIFF", Assert.Throws<Sf2FormatException>(() => Read(Renamed("sfbk", "WAVE"))).Chunk);
        // Each patched table entry is expected to fail in the table that holds it, whether pgen,
        // igen or shdr.
        Assert.Equal("pgen", Assert.Throws<Sf2FormatException>(() => Read(Patch("pgen", 2, 9, 0))).Chunk);
        Assert.Equal("igen", Assert.Throws<Sf2FormatException>(() => Read(Patch("igen", 2, 0x90, 0x00))).Chunk);
        Assert.Equal("shdr", Assert.Throws<Sf2FormatException>(() => Read(Patch("shdr", 24, 0xff, 0xff))).Chunk);
        Assert.Equal("smpl", Assert.Throws<Sf2FormatException>(() => Read(Renamed("smpl", "smpX"))).Chunk);
    }
}
