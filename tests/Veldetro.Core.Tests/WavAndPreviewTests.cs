/*
 * Checks how WAV files are decoded and rejected, and how the SoundFont preview layer works. The
 * preview layer turns draft zones or composed SF2 bytes into a web-playable preset, snaps loop
 * points to zero crossings, draws peak outlines and handles the text form of extra generators. The
 * local Wav helper writes a minimal RIFF file, so each case can change one header field and check
 * which chunk the reader blames. Sf2Tests.Tone supplies the test PCM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Veldetro.Core.Songs;
using Veldetro.Core.Synths;
using Veldetro.Core.Synths.Sf2;
using Xunit;

namespace Veldetro.Core.Tests;

public class WavAndPreviewTests
{
    /// <summary>
    /// The RIFF size is 4 for "WAVE", plus 8 and formatSize for fmt, plus 8 and the data length. A
    /// formatSize above 16 adds zero padding, and it must be at least 16. The byte rate for 8000 Hz
    /// mono 16-bit is 8000*1*16/8 = 16000.
    /// </summary>
    static byte[] Wav(ushort format, ushort channels, uint rate, ushort bits, byte[] data, int formatSize = 16)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream, Encoding.ASCII);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write((uint)(4 + 8 + formatSize + 8 + data.Length));
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write((uint)formatSize);
        w.Write(format); w.Write(channels); w.Write(rate); w.Write(rate * channels * bits / 8u);
        w.Write((ushort)(channels * bits / 8)); w.Write(bits); w.Write(new byte[formatSize - 16]);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write((uint)data.Length); w.Write(data);
        return stream.ToArray();
    }

    [Fact]
    public void WavDecodesEveryEncodingToSixteenBit()
    {
        var pcm16 = WavFile.Read(WavFile.WriteMono16([100, -200, 300], 8000));
        Assert.Equal((1, 16, 8000), (pcm16.Channels, pcm16.BitsPerSample, pcm16.SampleRate));
        Assert.Equal([100, -200, 300], pcm16.Samples);

        // 8-bit PCM is unsigned. It maps as (b-128)<<8, so 255 becomes 127*256 = 32512.
        Assert.Equal(new short[] { -32768, 0, 32512 }, WavFile.Read(Wav(1, 1, 8000, 8, [0, 128, 255])).Samples);

        // The little-endian 24-bit bytes 00 10 00 give 0x001000, whose top 16 bits are 16. The
        // bytes 00 00 80 give the most negative value.
        var pcm24 = WavFile.Read(Wav(1, 1, 8000, 24, [0x00, 0x10, 0x00, 0x00, 0x00, 0x80]));
        Assert.InRange(pcm24.Samples[0], 15, 17);
        Assert.InRange(pcm24.Samples[1], -32768, -32767);

        // 0.5f scales to about half of full range, and -2f clips to short.MinValue. Two stereo
        // samples make one frame, and ToMono averages them with an arithmetic shift.
        var floats = BitConverter.GetBytes(0.5f).Concat(BitConverter.GetBytes(-2f)).ToArray();
        var stereo = WavFile.Read(Wav(3, 2, 96000, 32, floats));
        Assert.Equal((2, true, 1), (stereo.Channels, stereo.IsFloat, stereo.FrameCount));
        Assert.InRange(stereo.Samples[0], 16382, 16385);
        Assert.Equal(short.MinValue, stereo.Samples[1]);
        Assert.Equal([(short)((stereo.Samples[0] + short.MinValue) >> 1)], stereo.ToMono());
    }

    [Fact]
    public void WavRefusesWhatItCannotPlay()
    {
        // Returns the chunk name that the thrown exception names.
        string Chunk(byte[] bytes) => Assert.Throws<WavFormatException>(() => WavFile.Read(bytes)).Chunk;
        // The form type is not WAVE.
        Assert.Equal("RIFF", Chunk(Encoding.ASCII.GetBytes("RIFF....AVI ")));
        // Format 2 is neither PCM nor float.
        Assert.Equal("fmt ", Chunk(Wav(2, 1, 8000, 16, new byte[4])));
        Assert.Equal("fmt ", Chunk(Wav(1, 3, 8000, 16, new byte[6])));
        // A 4000 Hz rate is refused.
        Assert.Equal("fmt ", Chunk(Wav(1, 1, 4000, 16, new byte[4])));
        // 0xFFFE with an 18-byte fmt chunk is refused.
        Assert.Equal("fmt ", Chunk(Wav(0xFFFE, 1, 8000, 16, new byte[4], 18)));
        // One data byte cannot hold a whole 16-bit frame.
        Assert.Equal("data", Chunk(Wav(1, 1, 8000, 16, new byte[1])));
        // 8000*61 bytes of 8-bit mono at 8000 Hz is 61 seconds.
        Assert.Equal(WavFile.TooLong, Assert.Throws<WavFormatException>(() => WavFile.Read(Wav(1, 1, 8000, 8, new byte[8000 * 61]))).Detail);
        // 30 bytes stops inside the fmt chunk, which needs 12+8+16 = 36.
        Assert.Equal("fmt ", Chunk(Wav(1, 1, 8000, 16, new byte[4])[..30]));
        Assert.Throws<WavFormatException>(() => WavFile.WriteMono16([1], 100));
    }

    [Fact]
    public void PreviewBuildsAPlayablePresetFromDraftZones()
    {
        // The third zone has no SampleId, so it does not reach the preset.
        var zones = new[]
        {
            new SoundFontZoneInput { SampleId = "a", KeyHigh = 59, LoopStart = 100, LoopEnd = 4000 },
            new SoundFontZoneInput { SampleId = "b", KeyLow = 60 },
            new SoundFontZoneInput { SourceFileId = "not a recording" },
        };
        var samples = new Dictionary<string, SoundFontPreviewSample>
        {
            ["a"] = new() { Pcm = Sf2Tests.Tone(4410), SampleRate = 22050, OriginalPitch = 48 },
            ["b"] = new() { Pcm = Sf2Tests.Tone(4410), SampleRate = 22050 },
        };

        var preset = SoundFontPreview.Build("Draft", InstrumentCategory.Piano, zones, samples);

        // Unset key bounds become 0 and 127. OriginalPitch is scaled by 100, and a missing pitch
        // gives 6000.
        Assert.Equal([(0, 59, 4800), (60, 127, 6000)], preset.Zones.Select(z => (z.KeyRangeLow, z.KeyRangeHigh, z.OriginalPitch)));
        // Loop points become seconds, so 100/22050 is about 0.0045.
        Assert.Equal((100 / 22050.0, 4000 / 22050.0), (preset.Zones[0].LoopStart, preset.Zones[0].LoopEnd));
        Assert.Equal(4410 * 2, Convert.FromBase64String(preset.Zones[1].Sample).Length);
        Assert.False(SoundFontPreview.Thinned(preset));
        var text = preset.Emit("preview");
        Assert.StartsWith("var preview = {\"zones\":[{\"midi\":0,", text);
        Assert.Contains("\"ahdsr\":[{\"duration\":", text);
        // Bytes equals the UTF-8 size of the emitted script.
        Assert.Equal(Encoding.UTF8.GetByteCount(text), SoundFontPreview.Bytes(preset));
    }

    [Fact]
    public void PreviewThinsFastSamplesAndKeepsOneVelocityLayer()
    {
        // The two zones are velocity layers that split at 63/64.
        var soft = new Sf2Zone { VelocityHigh = 63, Samples = Sf2Tests.Tone(1000), SampleRate = 44100, LoopMode = 1, LoopStart = 10, LoopEnd = 900 };
        var loud = new Sf2Zone { VelocityLow = 64, Samples = Sf2Tests.Tone(1000, 880), SampleRate = 44100, LoopMode = 1, LoopStart = 10, LoopEnd = 900 };
        var bytes = Sf2Composer.Write(new Sf2Preset { Zones = [soft, loud] }, new Dictionary<string, string>());

        var piano = SoundFontPreview.Web(bytes, InstrumentCategory.Piano);
        var drums = SoundFontPreview.Web(bytes, InstrumentCategory.Percussion);

        // Piano keeps one layer. An interval of 2 halves 44100 Hz to 22050 Hz and 1000 samples to
        // 500.
        Assert.Equal((1, 2.0), (piano.DroppedLayers, piano.ThinningInterval));
        Assert.True(SoundFontPreview.Thinned(piano));
        var zone = Assert.Single(piano.Zones);
        Assert.Equal((22050u, 500), (zone.SampleRate, Convert.FromBase64String(zone.Sample).Length / 2));
        Assert.Equal(10 / 44100.0, zone.LoopStart);
        // Percussion zones lose their loop.
        Assert.Equal((0.0, 0.0), (drums.Zones[0].LoopStart, drums.Zones[0].LoopEnd));
        Assert.Throws<Sf2FormatException>(() => SoundFontPreview.Web(bytes[..100], InstrumentCategory.Piano));
    }

    [Fact]
    public void ZeroCrossingsAndPeaksOutlineThePcm()
    {
        short[] pcm = [5, -5, -3, 4, 6, -1, 2];
        // Index 2 holds -3 and index 3 holds 4, so the sign change snaps to 3.
        Assert.Equal(3u, SoundFontPreview.SnapToZeroCrossing(pcm, 2));
        Assert.Equal(6u, SoundFontPreview.SnapToZeroCrossing(pcm, 6));
        Assert.Equal(0u, SoundFontPreview.SnapToZeroCrossing(pcm, 0, 1));
        // A single-sample buffer returns the requested position unchanged.
        Assert.Equal(9u, SoundFontPreview.SnapToZeroCrossing([1], 9));

        // Each of the two buckets reports its min and max divided by 32768.
        var peaks = SoundFontPreview.Peaks([-16384, 16384, 0, 32767], 2);
        Assert.Equal([(-0.5f, 0.5f), (0f, 32767 / 32768f)], peaks);
        Assert.Empty(SoundFontPreview.Peaks(pcm, 0));
    }

    [Fact]
    public void ExtraGeneratorsRoundTripTheirWireForm()
    {
        Assert.Null(SoundFontGenerators.Encode(new Dictionary<ushort, short> { [43] = 1, [17] = 2 }));
        // Ids come out ascending, and the zero-valued 53 is dropped.
        var text = SoundFontGenerators.Encode(new Dictionary<ushort, short> { [38] = -100, [8] = 9000, [53] = 0 });
        Assert.Equal("8:9000;38:-100", text);
        // Decode skips leading spaces and empty segments.
        Assert.Equal(new Dictionary<ushort, short> { [8] = 9000, [38] = -100 }, SoundFontGenerators.Decode(" " + text.Replace(";", ";;")));
        Assert.Empty(SoundFontGenerators.Decode(null));
        // The bad inputs are a missing value, a non-numeric id, a value beyond short range, and
        // ids 61, 43 and 57.
        foreach (var bad in new[] { "8", "x:1", "8:40000", "61:1", "43:1", "57:1" })
            Assert.Throws<ArgumentException>(() => SoundFontGenerators.Decode(bad));

        var zone = new SoundFontZoneInput { Pan = 1 };
        // 57 fills ExclusiveClass. Pan is not in the map, so it keeps its value.
        SoundFontGenerators.Expose(new Dictionary<ushort, short> { [57] = 4, [8] = 1 }, zone);
        Assert.Equal(((short?)1, (short?)4), (zone.Pan, zone.ExclusiveClass));
    }
}
