using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Veldetro.Core.Synths;

/// <summary>SoundFontZone.ExtraGenerators' wire form and its ownership list,
/// in one place so every path agrees on which generators a zone carries itself
/// and must never see twice.
///
/// The wire form is "id:value" pairs joined by ';', ids ascending: one string column, human
/// enough to read in a database, and order-free on the way back.</summary>
public static class SoundFontGenerators
{
    /// <summary>
    /// These are SoundFont 2 generator numbers. Stored rows hold these ids, so none may be
    /// renumbered.
    /// </summary>
    public const ushort Delay = 33;
    public const ushort Attack = 34;
    public const ushort Hold = 35;
    public const ushort Decay = 36;
    public const ushort Sustain = 37;
    public const ushort Release = 38;
    public const ushort SampleModes = 54;

    // The generators Sf2File resolves into a zone's own fields.
    public const ushort StartAddressOffset = 0;
    public const ushort EndAddressOffset = 1;
    public const ushort LoopStartAddressOffset = 2;
    public const ushort LoopEndAddressOffset = 3;
    public const ushort StartAddressCoarseOffset = 4;
    public const ushort EndAddressCoarseOffset = 12;
    public const ushort Instrument = 41;
    public const ushort KeyRange = 43;
    public const ushort VelocityRange = 44;
    public const ushort LoopStartAddressCoarseOffset = 45;
    public const ushort Attenuation = 48;
    public const ushort LoopEndAddressCoarseOffset = 50;
    public const ushort CoarseTune = 51;
    public const ushort FineTune = 52;
    public const ushort SampleID = 53;
    public const ushort OverridingRootKey = 58;

    /// <summary>Applies a generator map onto a zone through the exposed generators' setters.
    /// Generators absent from the map are left untouched.</summary>
    public static void Expose(IReadOnlyDictionary<ushort, short> generators, ISoundFontZoneGenerators zone)
    {
        // Only generators in SoundFontZoneGenerator.All are applied; other ids in the map are
        // ignored.
        foreach (SoundFontZoneGenerator gen in SoundFontZoneGenerator.All)
            if (generators.TryGetValue(gen.Id, out short value)) gen.Set(zone, value);
    }

    /// <summary>The row value for a recorded generator map, or null when there is none: the
    /// common case stores nothing rather than "".</summary>
    public static string? Encode(IReadOnlyDictionary<ushort, short> generators)
    {
        // Owned generators are dropped so the zone's own fields stay the only copy. Sorting makes
        // equal maps give equal strings: {9:50, 8:-100} gives "8:-100;9:50" when neither id is
        // owned.
        List<KeyValuePair<ushort, short>> extra = generators
            .Where(g => !Owned.Contains(g.Key))
            .OrderBy(g => g.Key)
            .ToList();
        if (extra.Count == 0) return null;

        StringBuilder builder = new();
        foreach (KeyValuePair<ushort, short> gen in extra)
        {
            if (builder.Length > 0) builder.Append(';');
            // Invariant culture keeps the digits and minus sign the same ones Decode parses on any
            // machine.
            builder.Append(gen.Key.ToString(CultureInfo.InvariantCulture)).Append(':').Append(gen.Value.ToString(CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }

    /// <summary>Parses the wire form. Generators a zone always carries itself, and ids beyond
    /// the specification's range, are refused.</summary>
    public static Dictionary<ushort, short> Decode(string? text)
    {
        Dictionary<ushort, short> generators = [];
        // Null, empty and blank text all decode to an empty map.
        if (string.IsNullOrWhiteSpace(text)) return generators;

        // Empty pieces are skipped, so a trailing or doubled ';' is accepted.
        foreach (string pair in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = pair.IndexOf(':');
            // A piece with no colon, or with the colon first (no id), fails the whole decode, and
            // no partial map is returned.
            if (colon <= 0) throw new ArgumentException("Extra generators are id:value pairs.");

            // Values must fit a short, so "8:40000" is refused. So are ids above 60 and owned ids,
            // so a row can never override a zone's own fields.
            if (!ushort.TryParse(pair[..colon], NumberStyles.Integer, CultureInfo.InvariantCulture, out ushort id) ||
                !short.TryParse(pair[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out short value) ||
                id > 60 || Owned.Contains(id))
                throw new ArgumentException($"'{pair}' is not a generator this editor carries.");

            // A repeated id keeps its last value.
            generators[id] = value;
        }
        return generators;
    }

    // Generators stored in the zone's own columns, plus every generator the zone view exposes.
    private static readonly HashSet<ushort> Owned =
    [
        StartAddressOffset, EndAddressOffset, LoopStartAddressOffset, LoopEndAddressOffset, StartAddressCoarseOffset,
        EndAddressCoarseOffset, Instrument, KeyRange, VelocityRange, LoopStartAddressCoarseOffset, Attenuation,
        LoopEndAddressCoarseOffset, CoarseTune, FineTune, SampleID, OverridingRootKey,
        .. SoundFontZoneGenerator.All.Select(g => g.Id)
    ];
}
