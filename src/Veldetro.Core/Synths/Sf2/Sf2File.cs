/*
 * Parses a RIFF SoundFont 2 bank from a seekable stream into presets whose zones have preset and
 * instrument generators already merged. Read walks the top-level chunks, and ReadList stores INFO
 * strings, notes where smpl lies without loading it, and hands each pdta table to ReadTable, which
 * fills a Tables holder with raw records. Resolve then checks every cross-table index and follows
 * the preset, instrument and sample links, building one Sf2Zone per sample-bearing instrument zone
 * through MakeZone. The stream is kept so ReadSample can fetch 16-bit PCM on demand, so it must
 * stay open after Read. Structural problems surface as Sf2FormatException naming the chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Veldetro.Core.Synths.Sf2
{
    /// <summary>A parsed SoundFont 2 bank.</summary>
    public sealed class Sf2File
    {
        /// <summary>
        /// INFO sub-chunk strings keyed by their four-character id, excluding ifil and iver.
        /// </summary>
        public Dictionary<string, string> Info { get; } = new();
        public List<Sf2Preset> Presets { get; } = new();
        /// <summary>
        /// Kept from Read for ReadSample; this class never disposes it.
        /// </summary>
        private Stream? _source;
        /// <summary>
        /// Absolute stream position of the first smpl byte.
        /// </summary>
        private long _samplesOffset;
        /// <summary>
        /// Size of smpl in bytes; Read rejects a file that leaves it at zero.
        /// </summary>
        private uint _samplesLength;

        /// <summary>
        /// Read a strict RIFF SoundFont 2 file. Malformed/truncated inputs throw <see cref="Sf2FormatException"/>.
        /// </summary>
        /// <param name="source">A readable, seekable stream positioned at the RIFF header.</param>
        public static Sf2File Read(Stream source)
        {
            if (source is null || !source.CanRead || !source.CanSeek)
                throw new Sf2FormatException("RIFF", "a readable, seekable stream is required");
            var file = new Sf2File { _source = source };
            // leaveOpen is true, so disposing this reader when Read returns leaves the stream
            // usable for ReadSample.
            using var reader = new BinaryReader(source, Encoding.ASCII, true);
            // The 12 bytes are the RIFF id, the size field and the form type.
            Require(source, source.Position + 12, "RIFF");
            if (Four(reader) != "RIFF") throw new Sf2FormatException("RIFF", "missing RIFF header");
            var size = reader.ReadUInt32();
            var end = source.Position + size;
            // Checks the declared size against the real stream length before any chunk is parsed.
            Require(source, end, "RIFF");
            if (size < 4 || Four(reader) != "sfbk") throw new Sf2FormatException("RIFF", "not a SoundFont bank");
            var tables = new Tables();
            while (source.Position < end)
            {
                // Each chunk header needs 8 bytes inside the enclosing chunk: a four-character id
                // and a 32-bit length.
                RequireBound(source, end, 8, "RIFF");
                var id = Four(reader);
                var length = reader.ReadUInt32();
                var chunkEnd = source.Position + length;
                if (chunkEnd > end) throw new Sf2FormatException(id, "truncated chunk");
                // Only LIST chunks are entered; any other top-level chunk is passed over by the
                // seek below.
                if (id == "LIST")
                {
                    if (length < 4) throw new Sf2FormatException(id, "missing list type");
                    var type = Four(reader);
                    ReadList(file, tables, reader, type, chunkEnd);
                }
                // Chunks are padded to even length, so data of length 11 is followed by one pad
                // byte and the next chunk starts 12 bytes after the data start.
                source.Position = chunkEnd + (length & 1);
                if (source.Position > end) throw new Sf2FormatException(id, "missing chunk padding");
            }
            // All nine pdta tables must be present, even though modulators are only counted.
            foreach (var required in new[] { "phdr", "pbag", "pmod", "pgen", "inst", "ibag", "imod", "igen", "shdr" })
                if (!tables.Seen.Contains(required)) throw new Sf2FormatException(required, "missing required table");
            if (file._samplesLength == 0) throw new Sf2FormatException("smpl", "missing sample data");
            // Resolution waits until every chunk is read, because headers refer to tables that
            // come later in pdta.
            Resolve(file, tables);
            return file;
        }

        /// <summary>
        /// Handles the sub-chunks of one LIST up to end; any sub-chunk this type does not handle is
        /// skipped by the seek at the bottom.
        /// </summary>
        private static void ReadList(Sf2File file, Tables tables, BinaryReader reader, string type, long end)
        {
            var stream = reader.BaseStream;
            while (stream.Position < end)
            {
                RequireBound(stream, end, 8, type);
                var id = Four(reader);
                var length = reader.ReadUInt32();
                var chunkEnd = stream.Position + length;
                if (chunkEnd > end) throw new Sf2FormatException(id, "truncated chunk");
                // ifil and iver hold version numbers rather than text, so they are not stored as
                // strings.
                if (type == "INFO" && id is not "ifil" and not "iver")
                {
                    if (length > 1024 * 1024) throw new Sf2FormatException(id, "INFO string exceeds 1 MiB");
                    // Trailing NUL padding is removed, and a repeated id overwrites the earlier
                    // string.
                    file.Info[id] = Encoding.ASCII.GetString(reader.ReadBytes((int)length)).TrimEnd('\0');
                }
                else if (type == "sdta" && id == "smpl")
                {
                    // smpl holds 16-bit samples, so its byte count must be even.
                    if ((length & 1) != 0) throw new Sf2FormatException(id, "odd 16-bit PCM length");
                    file._samplesOffset = stream.Position;
                    file._samplesLength = length;
                }
                else if (type == "pdta")
                {
                    // Any second pdta sub-chunk with an id already seen is rejected, unknown ids
                    // included.
                    if (!tables.Seen.Add(id)) throw new Sf2FormatException(id, "duplicate table");
                    ReadTable(tables, reader, id, length);
                }
                stream.Position = chunkEnd + (length & 1);
                if (stream.Position > end) throw new Sf2FormatException(id, "missing chunk padding");
            }
        }

        private sealed class Tables
        {
            public List<Header> Presets = new(), Instruments = new();
            /// <summary>
            /// Each bag entry holds the index of the bag's first generator, and the matching
            /// modulator list holds its first modulator index.
            /// </summary>
            public List<ushort> PBags = new(), IBags = new(), PModulators = new(), IModulators = new();
            public List<KeyValuePair<ushort, short>> PGenerators = new(), IGenerators = new();
            public List<Sample> Samples = new();
            public HashSet<string> Seen = new();
            /// <summary>
            /// Modulator records are only counted, which is enough to bound the bags' modulator
            /// indices.
            /// </summary>
            public int PModulatorCount, IModulatorCount;
        }
        /// <summary>
        /// Bag is the index of the header's first bag; Preset and Bank stay 0 for instrument
        /// headers.
        /// </summary>
        private sealed class Header { public string Name = ""; public ushort Preset, Bank, Bag; }
        private sealed class Sample
        {
            /// <summary>
            /// Pitch becomes the zone's root key when the instrument sets no overriding root key.
            /// </summary>
            public string Name = ""; public uint Start, End, LoopStart, LoopEnd, Rate;
            public byte Pitch; public sbyte Correction; public ushort Link, Type;
        }

        /// <summary>
        /// Reads fixed-size records: 380 bytes of phdr is ten 38-byte presets, while 381 is
        /// rejected as not a whole number of records.
        /// </summary>
        private static void ReadTable(Tables t, BinaryReader reader, string id, uint length)
        {
            var size = id switch
            {
                "phdr" => 38, "inst" => 22, "shdr" => 46, "pmod" or "imod" => 10,
                "pbag" or "ibag" or "pgen" or "igen" => 4, _ => 0
            };
            if (size == 0) return;                                   // unknown tables are ignored
            if (length == 0 || length % size != 0) throw new Sf2FormatException(id, "invalid record length");
            // Each case must consume exactly size bytes, or the following records would be
            // misaligned.
            for (var offset = 0u; offset < length; offset += (uint)size)
            switch (id)
            {
                case "phdr" or "inst":
                {
                    var item = new Header { Name = Name(reader) };
                    if (id == "phdr") { item.Preset = reader.ReadUInt16(); item.Bank = reader.ReadUInt16(); }
                    item.Bag = reader.ReadUInt16();
                    // The three skipped 32-bit fields complete the 38-byte preset record and are
                    // not used.
                    if (id == "phdr") { _ = reader.ReadUInt32(); _ = reader.ReadUInt32(); _ = reader.ReadUInt32(); t.Presets.Add(item); }
                    else t.Instruments.Add(item);
                    break;
                }
                case "pbag" or "ibag":
                    (id == "pbag" ? t.PBags : t.IBags).Add(reader.ReadUInt16());
                    (id == "pbag" ? t.PModulators : t.IModulators).Add(reader.ReadUInt16());
                    break;
                case "pgen" or "igen":
                    (id == "pgen" ? t.PGenerators : t.IGenerators).Add(new KeyValuePair<ushort, short>(reader.ReadUInt16(), reader.ReadInt16()));
                    break;
                case "shdr":
                    t.Samples.Add(new Sample
                    {
                        Name = Name(reader), Start = reader.ReadUInt32(), End = reader.ReadUInt32(),
                        LoopStart = reader.ReadUInt32(), LoopEnd = reader.ReadUInt32(), Rate = reader.ReadUInt32(),
                        Pitch = reader.ReadByte(), Correction = reader.ReadSByte(), Link = reader.ReadUInt16(), Type = reader.ReadUInt16()
                    });
                    break;
                default:
                    reader.ReadBytes(size);
                    if (id == "pmod") t.PModulatorCount++;
                    if (id == "imod") t.IModulatorCount++;
                    break;
            }
        }

        private static void Resolve(Sf2File file, Tables tables)
        {
            ValidateHeaders(tables.Presets, tables.PBags, "phdr"); ValidateHeaders(tables.Instruments, tables.IBags, "inst");
            ValidateBags(tables.PBags, tables.PGenerators, "pbag"); ValidateBags(tables.IBags, tables.IGenerators, "ibag");
            ValidateIndices(tables.PModulators, tables.PModulatorCount, "pbag"); ValidateIndices(tables.IModulators, tables.IModulatorCount, "ibag");
            // The last preset header is a terminal record that only closes the previous preset's
            // bag range, so it yields no preset.
            for (var presetIndex = 0; presetIndex < tables.Presets.Count - 1; presetIndex++)
            {
                var source = tables.Presets[presetIndex];
                var preset = new Sf2Preset { Name = source.Name, Bank = source.Bank, Preset = source.Preset };
                var presetGlobal = new Dictionary<ushort, short>();
                foreach (var pz in Zones(source.Bag, tables.Presets[presetIndex + 1].Bag, tables.PBags, tables.PGenerators))
                {
                    // A zone without an Instrument generator becomes the global zone for the zones
                    // after it, not for those before it.
                    if (!pz.ContainsKey(SoundFontGenerators.Instrument))
                    { presetGlobal = pz; continue; }
                    var pg = Override(presetGlobal, pz);
                    // A negative stored amount casts to 32768 or more and so fails the range check
                    // below.
                    var instrumentIndex = (ushort)pg[SoundFontGenerators.Instrument];
                    // Count - 1 excludes the terminal instrument header, which only closes the
                    // last instrument's bag range.
                    if (instrumentIndex >= tables.Instruments.Count - 1) throw new Sf2FormatException("pgen", "instrument index out of range");
                    var instrument = tables.Instruments[instrumentIndex];
                    var generatorGlobal = new Dictionary<ushort, short>();
                    foreach (var iz in Zones(instrument.Bag, tables.Instruments[instrumentIndex + 1].Bag, tables.IBags, tables.IGenerators))
                    {
                        // Same rule one level down: a zone without SampleID is the instrument's
                        // global zone.
                        if (!iz.ContainsKey(SoundFontGenerators.SampleID)) { generatorGlobal = iz; continue; }
                        var ig = Override(generatorGlobal, iz);
                        var sampleIndex = (ushort)ig[SoundFontGenerators.SampleID];
                        // Count - 1 likewise excludes the terminal sample header.
                        if (sampleIndex >= tables.Samples.Count - 1) throw new Sf2FormatException("igen", "sample index out of range");
                        var sample = tables.Samples[sampleIndex];
                        var zone = MakeZone(pg, ig, sample);
                        if (zone.KeyLow > zone.KeyHigh || zone.VelocityLow > zone.VelocityHigh) continue;
                        // A looping zone whose loop falls outside its sample is kept but played
                        // unlooped instead of failing the whole file.
                        if (zone.LoopMode is 1 or 3) { if (!LoopInsideSample(zone)) zone.LoopMode = 0; }
                        // Bad sample bounds or a zero rate still fail the read.
                        ValidateSample(file, zone);
                        preset.Zones.Add(zone);
                    }
                }
                file.Presets.Add(preset);
            }
        }

        private static Sf2Zone MakeZone(Dictionary<ushort, short> pg, Dictionary<ushort, short> ig, Sample sample)
        {
            static uint Position(uint original, long offset)
            {
                // The offset is a long, so a negative result is caught: start 100 with offset -200
                // gives -100 and is rejected.
                var value = original + offset;
                if (value is < 0 or > uint.MaxValue) throw new Sf2FormatException("igen", "sample address out of range");
                return (uint)value;
            }
            static int Get(Dictionary<ushort, short> values, ushort id, int fallback = 0) => values.TryGetValue(id, out var value) ? value : fallback;
            static (int Low, int High) Range(Dictionary<ushort, short> pg, Dictionary<ushort, short> ig, ushort id)
            {
                // The low byte is the bottom of the range and the high byte the top, and 0x7f00
                // means 0..127: a preset 0x3C24 against a default instrument range gives 36..60.
                var outer = (ushort)Get(pg, id, 0x7f00);
                var inner = (ushort)Get(ig, id, 0x7f00);
                var low = Math.Max(outer & 0xff, inner & 0xff);
                var high = Math.Min(outer >> 8, inner >> 8);
                // Low above high is not an error here, because Resolve drops such zones.
                if (low > 127 || high > 127) throw new Sf2FormatException("igen", "key/velocity range exceeds MIDI range");
                return (low, high);
            }
            // Instrument values carry the given default and preset values add on top with default
            // 0, so instrument coarse tune 2 and preset -1 give 1.
            int Total(ushort id, int fallback = 0) => Get(ig, id, fallback) + Get(pg, id);
            long TotalIndex(ushort fine, ushort coarse) => Get(ig, fine) + (32768L * Get(ig, coarse));     // instrument level only
            var (keyLow, keyHigh) = Range(pg, ig, SoundFontGenerators.KeyRange);
            var (velocityLow, velocityHigh) = Range(pg, ig, SoundFontGenerators.VelocityRange);
            var root = Get(ig, SoundFontGenerators.OverridingRootKey, -1);
            // Sample mode comes from the instrument level only and is cut to its two loop bits.
            var loop = Get(ig, SoundFontGenerators.SampleModes, 0) & 3;
            // Envelope times default to -12000 timecents when neither level sets them, while
            // sustain and attenuation default to 0.
            var zone = new Sf2Zone
            {
                KeyLow = (byte)keyLow, KeyHigh = (byte)keyHigh, VelocityLow = (byte)velocityLow, VelocityHigh = (byte)velocityHigh,
                RootKey = root >= 0 ? root : sample.Pitch,
                CoarseTune = Total(SoundFontGenerators.CoarseTune, 0),
                FineTune = Total(SoundFontGenerators.FineTune, 0),
                PitchCorrection = sample.Correction,
                LoopMode = loop,
                Attenuation = Total(SoundFontGenerators.Attenuation, 0),
                Delay = Total(SoundFontGenerators.Delay, -12000),
                Attack = Total(SoundFontGenerators.Attack, -12000),
                Hold = Total(SoundFontGenerators.Hold, -12000),
                Decay = Total(SoundFontGenerators.Decay, -12000),
                Sustain = Total(SoundFontGenerators.Sustain, 0),
                Release = Total(SoundFontGenerators.Release, -12000),
                SampleStart = Position(sample.Start, TotalIndex(SoundFontGenerators.StartAddressOffset, SoundFontGenerators.StartAddressCoarseOffset)),
                SampleEnd = Position(sample.End, TotalIndex(SoundFontGenerators.EndAddressOffset, SoundFontGenerators.EndAddressCoarseOffset)),
                LoopStart = Position(sample.LoopStart, TotalIndex(SoundFontGenerators.LoopStartAddressOffset, SoundFontGenerators.LoopStartAddressCoarseOffset)),
                LoopEnd = Position(sample.LoopEnd, TotalIndex(SoundFontGenerators.LoopEndAddressOffset, SoundFontGenerators.LoopEndAddressCoarseOffset)),
                SampleRate = sample.Rate, SampleName = sample.Name, SampleType = sample.Type, SampleLink = sample.Link
            };
            // Generators keeps every instrument generator, SampleID included, then stores preset
            // values as sums with the instrument value, leaving out the instrument link and the
            // two ranges already applied.
            foreach (var generator in ig) zone.Generators[generator.Key] = generator.Value;
            foreach (var generator in pg)
                if (generator.Key is not (SoundFontGenerators.Instrument or SoundFontGenerators.KeyRange or SoundFontGenerators.VelocityRange))
                    zone.Generators[generator.Key] = (short)Total(generator.Key, 0);
            return zone;
        }

        /// <summary>
        /// Returns a new dictionary: global {Attack: -1000} with local {Attack: 0, Decay: 500}
        /// gives {Attack: 0, Decay: 500}.
        /// </summary>
        private static Dictionary<ushort, short> Override(Dictionary<ushort, short> global, Dictionary<ushort, short> local)
        {
            var output = new Dictionary<ushort, short>(global);
            foreach (var generator in local) output[generator.Key] = generator.Value;
            return output;
        }

        /// <summary>
        /// Lazily yields one dictionary per bag in [start, end), each holding generators from its
        /// bag's index up to the next bag's index; a repeated id in one bag keeps the last value.
        /// </summary>
        private static IEnumerable<Dictionary<ushort, short>> Zones(int start, int end,
            List<ushort> bags, List<KeyValuePair<ushort, short>> generators)
        {
            for (var bag = start; bag < end; bag++)
            {
                var zone = new Dictionary<ushort, short>();
                for (var index = bags[bag]; index < bags[bag + 1]; index++)
                    zone[generators[index].Key] = generators[index].Value;
                yield return zone;
            }
        }

        /// <summary>
        /// Header bag indices must never decrease and must stay below the bag count, which lets
        /// Zones read bags[bag + 1] safely.
        /// </summary>
        private static void ValidateHeaders(List<Header> headers, List<ushort> bags, string chunk)
        {
            if (headers.Count < 1 || bags.Count < 1) throw new Sf2FormatException(chunk, "missing terminal record");
            var oldBag = 0;
            foreach (var header in headers)
            {
                if (header.Bag < oldBag || header.Bag >= bags.Count) throw new Sf2FormatException(chunk, "bag index out of range");
                oldBag = header.Bag;
            }
        }

        private static void ValidateBags(List<ushort> bags, List<KeyValuePair<ushort, short>> generators, string chunk) =>
            ValidateIndices(bags, generators.Count, chunk);

        /// <summary>
        /// Indices must be non-decreasing and below count: [0, 2, 2, 5] passes for count 6 and
        /// fails for count 5.
        /// </summary>
        private static void ValidateIndices(List<ushort> indices, int count, string chunk)
        {
            var old = 0;
            foreach (var index in indices)
            {
                if (index < old || index >= count) throw new Sf2FormatException(chunk, "table index out of range");
                old = index;
            }
        }

        private static bool LoopInsideSample(Sf2Zone zone) =>
            zone.LoopStart >= zone.SampleStart && zone.LoopEnd <= zone.SampleEnd && zone.LoopStart < zone.LoopEnd;

        private static void ValidateSample(Sf2File file, Sf2Zone zone)
        {
            // smpl length is in bytes and addresses count samples, so 2000 bytes allow SampleEnd
            // up to 1000.
            if (zone.SampleStart >= zone.SampleEnd || zone.SampleEnd > file._samplesLength / 2 || zone.SampleRate == 0)
                throw new Sf2FormatException("shdr", "sample address/rate out of range");
            if (zone.LoopMode is 1 or 3 && (zone.LoopStart < zone.SampleStart || zone.LoopEnd > zone.SampleEnd || zone.LoopStart >= zone.LoopEnd))
                throw new Sf2FormatException("shdr", "loop address out of range");
        }

        /// <summary>
        /// Checks the zone against this file's smpl bounds, then reads SampleEnd - SampleStart
        /// samples from the stream kept by Read.
        /// </summary>
        public short[] ReadSample(Sf2Zone zone)
        {
            ValidateSample(this, zone);
            // The position is restored in finally, whether the read succeeds or fails.
            var originalPosition = _source!.Position;
            try
            {
                // Addresses count 16-bit samples, so each sample sits two bytes further from the
                // smpl start.
                _source.Position = _samplesOffset + zone.SampleStart * 2;
                var length = zone.SampleEnd - zone.SampleStart;
                if (length > int.MaxValue) throw new Sf2FormatException("smpl", "sample exceeds supported PCM array size");
                var data = new short[(int)length];
                using var reader = new BinaryReader(_source, Encoding.ASCII, leaveOpen: true);
                for (var index = 0; index < data.Length; index++) data[index] = reader.ReadInt16();
                return data;
            }
            catch (EndOfStreamException)
            {
                // A stream shorter than its declared smpl chunk surfaces as a format error rather
                // than a raw end-of-stream error.
                throw new Sf2FormatException("smpl", "truncated sample data");
            }
            finally
            {
                _source.Position = originalPosition;
            }
        }

        /// <summary>
        /// Fixed 20-byte name fields are cut at the first NUL, then stripped of trailing
        /// whitespace.
        /// </summary>
        private static string Name(BinaryReader reader)
        {
            var raw = Encoding.ASCII.GetString(reader.ReadBytes(20));
            var nul = raw.IndexOf('\0');
            return (nul < 0 ? raw : raw[..nul]).TrimEnd();
        }

        private static string Four(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));
        private static void Require(Stream stream, long end, string chunk)
        { if (end < stream.Position || end > stream.Length) throw new Sf2FormatException(chunk, "truncated chunk"); }
        private static void RequireBound(Stream stream, long end, int count, string chunk)
        { if (end - stream.Position < count) throw new Sf2FormatException(chunk, "truncated chunk header"); }
    }

    /// <summary>Invalid SoundFont input.</summary>
    public sealed class Sf2FormatException : IOException
    {
        public string Chunk { get; }
        public string Detail { get; }
        /// <summary>
        /// The message reads "SF2 &lt;chunk&gt;: &lt;message&gt;", while Chunk and Detail keep the
        /// two parts separate.
        /// </summary>
        public Sf2FormatException(string chunk, string message) : base($"SF2 {chunk}: {message}") { (Chunk, Detail) = (chunk, message); }
    }
}
