using System.Collections.Generic;
using IZ.Core.Data;
using IZ.Core.Data.Attributes;
using Veldetro.Core.Songs;

namespace Veldetro.Core.Synths;

/// <summary>The body of a request to extract an instrument from an existing sound font.</summary>
public class SoundFontExtract : TransientObject
{
    /// <summary>
    /// Defaults to empty rather than null, as do the preset names.
    /// </summary>
    public string Name { get; set; } = "";
    public InstrumentCategory InstrumentCategory { get; set; }
    public string? DerivedFromFileId { get; set; }

    /// <summary>The zones of the instrument being extracted, in their order.</summary>
    [ApiFormat]
    public List<SoundFontZoneInput> Zones { get; set; } = [];

    /// <summary>The source file's presets as the client listed them.</summary>
    [ApiFormat]
    public List<SoundFontExtractPreset> Presets { get; set; } = [];
}

/// <summary>One preset of the source file, as the client listed it.</summary>
public class SoundFontExtractPreset : TransientObject
{
    public string Name { get; set; } = "";
    public int Bank { get; set; }
    public int Preset { get; set; }
    /// <summary>
    /// A count of the preset's zones, not a list like SoundFontExtract.Zones.
    /// </summary>
    public int Zones { get; set; }
}
