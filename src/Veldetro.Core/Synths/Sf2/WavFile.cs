/*
 * Parses a RIFF/WAVE byte array into interleaved 16-bit samples and writes mono 16-bit WAV files.
 * Read walks the chunks, lets ReadFormat validate and record the encoding, then has Decode convert
 * the data chunk. 24-bit and float input is reduced to 16 bits with dither from a generator
 * reseeded on each decode, so the same input always decodes to the same samples. Channel, rate and
 * duration limits are enforced before any sample is decoded.
 */
using System;
using System.IO;
using System.Text;

namespace Veldetro.Core.Synths.Sf2;

/// <summary>
/// Decodes PCM mono or stereo WAV data to the SoundFont sample representation.
/// PCM8/16/24 and IEEE-float 32-bit are accepted.  Inputs must remain 8–96 kHz
/// and 60 seconds or shorter.
/// </summary>
public sealed class WavFile {
	public const int MinRate = 8000;
	public const int MaxRate = 96000;
	public const double MaxSeconds = 60.0;
	public const string TooLong = "longer than 60 seconds";
	const ushort FormatPcm = 1, FormatFloat = 3, FormatExtensible = 0xFFFE;

	public int SampleRate { get; private set; }
	public int Channels { get; private set; }
	public int BitsPerSample { get; private set; }
	public bool IsFloat { get; private set; }
	public short[] Samples { get; private set; } = Array.Empty<short>();
	/// <summary>
	/// Samples are interleaved, so a stereo array of 2000 values holds 1000 frames.
	/// </summary>
	public int FrameCount => Channels == 0 ? 0 : Samples.Length / Channels;
	public double DurationSeconds => SampleRate == 0 ? 0 : (double)FrameCount / SampleRate;

	public short[] ToMono() {
		// For mono input the Samples array itself is returned, not a copy.
		if (Channels == 1) return Samples;
		var mono = new short[FrameCount];
		// Averages left and right with an arithmetic shift, which rounds toward negative infinity:
		// -3 and 0 give -2.
		for (int i = 0; i < mono.Length; i++) mono[i] = (short)((Samples[i * 2] + Samples[i * 2 + 1]) >> 1);
		return mono;
	}

	public static WavFile Read(byte[] bytes) {
		if (bytes == null || bytes.Length < 12 || Four(bytes, 0) != "RIFF" || Four(bytes, 8) != "WAVE")
			throw new WavFormatException("RIFF", "not a RIFF/WAVE file");
		// The RIFF size bounds the chunk walk, but never beyond the bytes actually supplied.
		long end = Math.Min(bytes.Length, 8 + U32(bytes, 4));
		var result = new WavFile();
		bool sawFormat = false; long dataAt = -1, dataSize = 0;
		for (long p = 12; p + 8 <= end;) {
			string id = Four(bytes, (int)p); long size = U32(bytes, (int)p + 4); long at = p + 8;
			// A data chunk claiming more bytes than are present is cut to what is there; every
			// other chunk must fit completely.
			if (id == "data") { dataAt = at; dataSize = Math.Min(size, bytes.Length - at); }
			else {
				if (at + size > bytes.Length) throw new WavFormatException(id, "truncated chunk");
				if (id == "fmt ") { ReadFormat(result, bytes, (int)at, size); sawFormat = true; }
			}
			// Chunks are padded to even sizes, so an odd size skips one extra byte.
			p = at + size + (size & 1);
		}
		if (!sawFormat) throw new WavFormatException("fmt ", "missing format chunk");
		if (dataAt < 0) throw new WavFormatException("data", "missing data chunk");
		// Only whole frames count, so a trailing partial frame is dropped: 10 bytes of stereo
		// 16-bit data give 2 frames.
		long frames = dataSize / (result.Channels * (result.BitsPerSample / 8));
		if (frames <= 0) throw new WavFormatException("data", "no samples");
		if (frames / (double)result.SampleRate > MaxSeconds) throw new WavFormatException("data", TooLong);
		result.Samples = Decode(result, bytes, (int)dataAt, (int)(frames * result.Channels));
		return result;
	}

	static void ReadFormat(WavFile file, byte[] b, int at, long size) {
		if (size < 16) throw new WavFormatException("fmt ", "format chunk too short");
		// The chunk was already checked to fit in the array and hold at least 16 bytes, so these
		// fixed offsets are in range.
		ushort tag = U16(b, at); int channels = U16(b, at + 2); long rate = U32(b, at + 4); int bits = U16(b, at + 14);
		if (tag == FormatExtensible) {
			if (size < 40) throw new WavFormatException("fmt ", "extensible format chunk too short");
			// For the extensible format the real encoding tag is the first two bytes of the
			// subformat field at offset 24.
			tag = U16(b, at + 24);
		}
		bool pcm = tag == FormatPcm && (bits is 8 or 16 or 24);
		bool isFloat = tag == FormatFloat && bits == 32;
		if (!pcm && !isFloat) throw new WavFormatException("fmt ", "unsupported encoding");
		if (channels is < 1 or > 2) throw new WavFormatException("fmt ", "only mono or stereo");
		if (rate is < MinRate or > MaxRate) throw new WavFormatException("fmt ", "sample rate out of range");
		file.Channels = channels; file.SampleRate = (int)rate; file.BitsPerSample = bits; file.IsFloat = isFloat;
	}

	static short[] Decode(WavFile file, byte[] b, int at, int count) {
		var samples = new short[count]; uint seed = 0x9E3779B9;
		int depth = file.BitsPerSample / 8;
		// 16-bit values are copied as they are; 24-bit values are sign-extended from their top
		// byte and divided by 256, and floats are scaled by 32767 with NaN read as 0, both then
		// dithered and clamped.
		for (int i = 0; i < count; i++) {
			int p = at + i * depth;
			// Unsigned 8-bit data is centered on 128 and shifted up: 0 becomes -32768 and 255
			// becomes 32512.
			if (depth == 1) samples[i] = (short)((b[p] - 128) << 8);
			else if (depth == 2) samples[i] = (short)(b[p] | (b[p + 1] << 8));
			else if (depth == 3) { int v = b[p] | (b[p + 1] << 8) | ((sbyte)b[p + 2] << 16); samples[i] = Dither(v / 256.0, ref seed); }
			else { float v = BitConverter.ToSingle(b, p); samples[i] = Dither(float.IsNaN(v) ? 0 : v * 32767.0, ref seed); }
		}
		return samples;
	}
	static short Dither(double value, ref uint seed) {
		// The difference of two uniform values in [0, 1) adds triangular noise in (-1, 1) before
		// rounding.
		double d = Math.Round(value + Next(ref seed) - Next(ref seed));
		// Out-of-range input is clamped, so a float of 1.5 scaled to 49150 returns 32767.
		if (d > short.MaxValue) return short.MaxValue;
		if (d < short.MinValue) return short.MinValue;
		return (short)d;
	}
	/// <summary>
	/// One xorshift step; dividing the 32-bit state by 2^32 gives a value in [0, 1).
	/// </summary>
	static double Next(ref uint seed) { seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5; return seed / 4294967296.0; }
	/// <summary>
	/// Reads past the end give an empty id instead of throwing, which fails the header check or
	/// matches no chunk.
	/// </summary>
	static string Four(byte[] b, int at) => at + 4 <= b.Length ? Encoding.ASCII.GetString(b, at, 4) : "";
	static ushort U16(byte[] b, int at) => (ushort)(b[at] | (b[at + 1] << 8));
	/// <summary>
	/// Reads past the end give a size of 0 instead of throwing.
	/// </summary>
	static long U32(byte[] b, int at) => at + 4 > b.Length ? 0 : (uint)(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24));

	/// <summary>Writes a canonical 16-bit PCM WAV suitable for reload.</summary>
	public static byte[] WriteMono16(short[] samples, int sampleRate) {
		// Writes the fixed 44-byte header: RIFF size is 36 plus the data bytes, byte rate is rate
		// times 2 and block align is 2 for mono 16-bit, and the rate must fall in the range Read
		// accepts.
		if (samples == null) throw new ArgumentNullException(nameof(samples));
		if (sampleRate is < MinRate or > MaxRate) throw new WavFormatException("fmt ", "sample rate out of range");
		int data = samples.Length * 2;
		using var stream = new MemoryStream(44 + data);
		using var writer = new BinaryWriter(stream, Encoding.ASCII, true);
		writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write((uint)(36 + data));
		writer.Write(Encoding.ASCII.GetBytes("WAVE")); writer.Write(Encoding.ASCII.GetBytes("fmt ")); writer.Write((uint)16);
		writer.Write(FormatPcm); writer.Write((ushort)1); writer.Write((uint)sampleRate); writer.Write((uint)(sampleRate * 2));
		writer.Write((ushort)2); writer.Write((ushort)16); writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write((uint)data);
		foreach (var sample in samples) writer.Write(sample);
		return stream.ToArray();
	}
}

/// <summary>Names the unreadable chunk for diagnostics.</summary>
public sealed class WavFormatException : IOException {
	public string Chunk { get; }
	public string Detail { get; }
	/// <summary>
	/// The message joins chunk and detail, e.g. "WAV fmt : only mono or stereo", while both parts
	/// stay available separately.
	/// </summary>
	public WavFormatException(string chunk, string message) : base($"WAV {chunk}: {message}") { Chunk = chunk; Detail = message; }
}
