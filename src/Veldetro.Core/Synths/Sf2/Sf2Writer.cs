/*
 * Serializes presets into one RIFF "sfbk" file with three LIST sections: INFO metadata, sdta
 * holding all PCM in a single smpl chunk, and pdta with the lookup tables. Every zone becomes its
 * own instrument with one instrument zone and its own sample header, and each preset zone selects
 * one of those instruments, so zone index n is shared by the pbag, pgen, inst, ibag and shdr
 * records. The smpl pass must run first because it fills the zone list with absolute sample
 * offsets that later tables read. Chunk sizes are patched after each body is written, which needs
 * a seekable stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Veldetro.Core.Synths.Sf2;

/// <summary>
/// Builds a valid SoundFont 2 from preset zones with embedded 16-bit PCM.
/// </summary>
public static class Sf2Writer {
	public static void Write(Stream destination, IEnumerable<Sf2Preset> presets, IDictionary<string, string> info = null){
		if (!destination.CanWrite || !destination.CanSeek)
			throw new ArgumentException("SF2 output must be writable and seekable", nameof(destination));
		var list = presets.ToList();
		// The total zone count limits the pbag, inst and shdr tables, whose indices are 16-bit and
		// which each need one extra terminal record.
		if (list.Sum(p => p.Zones.Count) > ushort.MaxValue - 1)
			throw new ArgumentException("SF2 has too many zones", nameof(presets));
		using var writer = new BinaryWriter(destination, Encoding.ASCII, true);
		Chunk(writer, "RIFF", () => {
			Four(writer, "sfbk");
			Chunk(writer, "LIST", () => {
				Four(writer, "INFO");
				// Format version 2.04, written as major and minor words.
				Chunk(writer, "ifil", () => { writer.Write((ushort)2); writer.Write((ushort)4); });
				var strings = info == null ? new Dictionary<string, string>() : new Dictionary<string, string>(info);
				// A name entry is always present; a caller-supplied INAM replaces the default.
				if (!strings.ContainsKey("INAM")) strings["INAM"] = "Chordzy SoundFont";
				// Ordinal key order makes the INFO layout identical for identical input.
				foreach (var item in strings.OrderBy(p => p.Key, StringComparer.Ordinal)) {
					// Keys that are not four characters cannot be chunk ids, and the version
					// chunks are written above or not at all, so these are dropped.
					if (item.Key.Length != 4 || item.Key == "ifil" || item.Key == "iver") continue;
					// Each string gets a zero terminator and, when its length is even, one more
					// zero so the chunk size stays even: "Abc" takes 3 + 1 = 4 bytes and "Ab"
					// takes 2 + 1 + 1 = 4.
					Chunk(writer, item.Key, () => { writer.Write(Encoding.ASCII.GetBytes(item.Value)); writer.Write((byte)0); if (item.Value.Length % 2 == 0) writer.Write((byte)0); });
				}
			});
			var zones = new List<WrittenZone>();
			Chunk(writer, "LIST", () => {
				Four(writer, "sdta");
				Chunk(writer, "smpl", () => {
					// Duplicate sample data is deliberately reused by offset so that
					// shared PCM arrays are written only once.
					uint cursor = 0;
					// Lookup is by array reference, not content, so two equal but separate arrays
					// are still written twice.
					var seen = new Dictionary<short[], uint>(SameArray.Instance);
					foreach (var preset in list) foreach (var zone in preset.Zones) {
						var samples = zone.Samples ?? throw new ArgumentException("Every written zone requires PCM Samples");
						if (samples.Length == 0 || zone.SampleRate == 0) throw new ArgumentException("Empty sample or sample rate");
						if (zone.KeyLow > zone.KeyHigh || zone.KeyHigh > 127 || zone.VelocityLow > zone.VelocityHigh || zone.VelocityHigh > 127)
							throw new ArgumentException("Invalid MIDI zone range");
						if (zone.RootKey < 0 || zone.RootKey > 127) throw new ArgumentException("Invalid root key");
						bool old = seen.TryGetValue(samples, out uint existing);
						uint start = old ? existing : cursor;
						// End is one past the last sample; checked arithmetic throws instead of
						// wrapping when offsets exceed 32 bits.
						var leaf = new WrittenZone { Zone = zone, Start = start, End = checked(start + (uint)samples.Length) };
						if (zone.LoopMode == 1 || zone.LoopMode == 3) {
							// Zone loop points are relative to the zone's sample data, while
							// SF2 sample headers use absolute offsets into the smpl chunk, so
							// they are converted and must stay inside this zone's samples.
							if (zone.LoopStart < zone.SampleStart || (long)zone.LoopEnd > zone.SampleStart + samples.Length || zone.LoopStart >= zone.LoopEnd)
								throw new ArgumentException("Invalid sample loop");
							// Example: a zone stored at offset 1046 with SampleStart 10, LoopStart
							// 20 and LoopEnd 200 gets absolute loop points 1056 and 1236.
							leaf.LoopStart = checked(start + zone.LoopStart - zone.SampleStart);
							leaf.LoopEnd = checked(start + zone.LoopEnd - zone.SampleStart);
						} else { leaf.LoopStart = leaf.Start; leaf.LoopEnd = leaf.End; }
						if (!old) {
							foreach (var s in samples) writer.Write(s);
							// Zero samples follow each stored sample as the padding the SoundFont
							// 2 format expects before the next one.
							for (int i = 0; i < 46; i++) writer.Write((short)0);
							// Example: a first array of 1000 samples occupies 0 to 1000 and moves
							// the cursor to 1046, where the next distinct array starts.
							cursor = checked(leaf.End + 46); seen[samples] = start;
						}
						zones.Add(leaf);
					}
					// With no zones the smpl chunk still holds one zero sample rather than being
					// empty.
					if (zones.Count == 0) writer.Write((short)0);
				});
			});
			Chunk(writer, "LIST", () => {
				Four(writer, "pdta");
				Chunk(writer, "phdr", () => {
					ushort bag = 0;
					// Each preset's bag index is the running count of zones before it; library,
					// genre and morphology are written as zero. Example: presets with 3 and 2
					// zones get indices 0 and 3, and the terminal EOP record gets 5.
					foreach (var p in list) { Name(writer, p.Name); writer.Write(p.Preset); writer.Write(p.Bank); writer.Write(bag); writer.Write(0u); writer.Write(0u); writer.Write(0u); bag = checked((ushort)(bag + p.Zones.Count)); }
					Name(writer, "EOP"); writer.Write((ushort)0); writer.Write((ushort)0); writer.Write(bag); writer.Write(0u); writer.Write(0u); writer.Write(0u);
				});
				// One preset bag per zone plus the terminal one; bag i starts at generator i
				// because every preset zone has exactly one generator, and no modulators are used.
				Chunk(writer, "pbag", () => { for (int i = 0; i <= zones.Count; i++) { writer.Write((ushort)i); writer.Write((ushort)0); } });
				// Ten zero bytes form only the terminal modulator record.
				Chunk(writer, "pmod", () => { writer.Write(new byte[10]); });
				// Preset zone i selects instrument i; the trailing four zero bytes are the
				// terminal generator record.
				Chunk(writer, "pgen", () => { for (int i = 0; i < zones.Count; i++) { writer.Write(SoundFontGenerators.Instrument); writer.Write((ushort)i); } writer.Write(0u); });
				// Instrument i is named after its zone's sample and owns instrument bag i; EOI
				// closes the table with the total bag count.
				Chunk(writer, "inst", () => { for (int i = 0; i < zones.Count; i++){ Name(writer, zones[i].Zone.SampleName); writer.Write((ushort)i); } Name(writer, "EOI"); writer.Write((ushort)zones.Count); });

				// Generator lists are built before ibag so the running indices and the 16-bit
				// limit are known before those tables are written.
				var generators = zones.Select((z, n) => Generators(z.Zone, (ushort)n)).ToList();
				if (generators.Sum(g => g.Count) > ushort.MaxValue - 1)
					throw new ArgumentException("SF2 has too many generators");
				Chunk(writer, "ibag", () => {
					// Each bag stores the index of its first generator in igen; lists of 14 and 15
					// generators give bags at 0 and 14 and a terminal at 29.
					int at = 0; foreach (var g in generators) { writer.Write((ushort)at); writer.Write((ushort)0); at += g.Count; }
					writer.Write((ushort)at); writer.Write((ushort)0);
				});
				Chunk(writer, "imod", () => writer.Write(new byte[10]));
				Chunk(writer, "igen", () => {
					// Lists are written in the same order as the bags so those indices line up.
					foreach (var g in generators) foreach (var p in g) { writer.Write(p.Key); writer.Write(p.Value); }
					writer.Write(0u);
				});
				Chunk(writer, "shdr", () => {
					// Every header gets sample link 0 and type 1, marking it as a mono sample; the
					// checked cast throws if PitchCorrection is outside -128 to 127.
					foreach (var leaf in zones) { Name(writer, leaf.Zone.SampleName); writer.Write(leaf.Start); writer.Write(leaf.End); writer.Write(leaf.LoopStart); writer.Write(leaf.LoopEnd); writer.Write(leaf.Zone.SampleRate); writer.Write((byte)leaf.Zone.RootKey); writer.Write(checked((sbyte)leaf.Zone.PitchCorrection)); writer.Write((ushort)0); writer.Write((ushort)1); }
					// The EOS terminal record is all zeros apart from its name and a type of 1.
					Name(writer, "EOS"); for(int i=0;i<5;i++)writer.Write(0u); writer.Write((byte)0); writer.Write((sbyte)0); writer.Write((ushort)0); writer.Write((ushort)1);
				});
			});
		});
	}
	public static void Write(Stream destination, Sf2Preset preset, IDictionary<string, string> info = null) => Write(destination, new[] { preset }, info);
	/// <summary>
	/// Offsets here are absolute sample positions within smpl, not byte offsets.
	/// </summary>
	sealed class WrittenZone { public Sf2Zone Zone; public uint Start, End, LoopStart, LoopEnd; }
	/// <summary>
	/// Copies the zone's custom generators, removes the ids the writer controls, sets fixed values
	/// from the zone's properties, then orders the list with key range first, velocity range second
	/// and sample id last, the order the format requires for these generators.
	/// </summary>
	static List<KeyValuePair<ushort, short>> Generators(Sf2Zone zone, ushort sample) {
		var values = new Dictionary<ushort, short>(zone.Generators);
		// The checked cast throws OverflowException for values outside the 16-bit range instead of
		// truncating them.
		void Put(ushort id, int value) => values[id] = checked((short)value);
		foreach (ushort id in new[] {
			SoundFontGenerators.StartAddressOffset, SoundFontGenerators.EndAddressOffset, SoundFontGenerators.LoopStartAddressOffset,
			SoundFontGenerators.LoopEndAddressOffset, SoundFontGenerators.StartAddressCoarseOffset, SoundFontGenerators.EndAddressCoarseOffset,
			SoundFontGenerators.Instrument, SoundFontGenerators.KeyRange, SoundFontGenerators.VelocityRange,
			SoundFontGenerators.LoopStartAddressCoarseOffset, SoundFontGenerators.LoopEndAddressCoarseOffset, SoundFontGenerators.SampleID }) values.Remove(id);
		// Ranges pack the low bound into the low byte and the high bound into the high byte: keys
		// 36 to 72 give 36 | (72 << 8) = 18468.
		Put(SoundFontGenerators.KeyRange, zone.KeyLow | (zone.KeyHigh << 8)); Put(SoundFontGenerators.VelocityRange, zone.VelocityLow | (zone.VelocityHigh << 8));
		Put(SoundFontGenerators.OverridingRootKey, zone.RootKey); Put(SoundFontGenerators.CoarseTune, zone.CoarseTune); Put(SoundFontGenerators.FineTune, zone.FineTune);
		Put(SoundFontGenerators.SampleModes, zone.LoopMode); Put(SoundFontGenerators.Attenuation, zone.Attenuation);
		Put(SoundFontGenerators.Delay, zone.Delay); Put(SoundFontGenerators.Attack, zone.Attack); Put(SoundFontGenerators.Hold, zone.Hold);
		Put(SoundFontGenerators.Decay, zone.Decay); Put(SoundFontGenerators.Sustain, zone.Sustain); Put(SoundFontGenerators.Release, zone.Release);
		// Sort keys -2 and -1 place the two range generators before every real generator id.
		var result = values.OrderBy(p => p.Key == SoundFontGenerators.KeyRange ? -2 : p.Key == SoundFontGenerators.VelocityRange ? -1 : p.Key).ToList();
		result.Add(new KeyValuePair<ushort, short>(SoundFontGenerators.SampleID, (short)sample));
		return result;
	}
	/// <summary>
	/// Reference equality with identity hash codes, so a lookup matches only the same array
	/// instance.
	/// </summary>
	sealed class SameArray : IEqualityComparer<short[]> { public static readonly SameArray Instance = new SameArray(); public bool Equals(short[] x, short[] y) => ReferenceEquals(x, y); public int GetHashCode(short[] obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
	/// <summary>
	/// Names fill a fixed 20-byte field: longer names are cut at 20 bytes, shorter ones are
	/// zero-filled, and a null name becomes all zeros.
	/// </summary>
	static void Name(BinaryWriter writer, string name) { var b = Encoding.ASCII.GetBytes(name ?? ""); writer.Write(b, 0, Math.Min(20, b.Length)); writer.Write(new byte[20 - Math.Min(20, b.Length)]); }
	static void Four(BinaryWriter writer, string name) { writer.Write(Encoding.ASCII.GetBytes(name)); }
	/// <summary>
	/// Writes the id and a placeholder size, runs the body, seeks back to fill in the body's byte
	/// length and returns to the end; an odd length gets one pad byte that is not counted in the
	/// size.
	/// </summary>
	static void Chunk(BinaryWriter writer, string id, Action write) { Four(writer, id); long size = writer.BaseStream.Position; writer.Write(0u); long start = writer.BaseStream.Position; write(); long end = writer.BaseStream.Position; writer.BaseStream.Position = size; writer.Write(checked((uint)(end - start))); writer.BaseStream.Position = end; if (((end - start) & 1) == 1) writer.Write((byte)0); }
}
