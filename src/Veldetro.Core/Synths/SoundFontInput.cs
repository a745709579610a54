using System.Collections.Generic;
using IZ.Core.Data;
using IZ.Core.Data.Attributes;
using Veldetro.Core.Songs;

namespace Veldetro.Core.Synths;

/// <summary>The body of a request to create or replace a sampled instrument.</summary>
public class SoundFontInput : TransientObject
{
    /// <summary>Present on a replacement: the id of the instrument being replaced.</summary>
    public string? Id { get; set; }

    /// <summary>
    /// Unlike SoundFontExtract.Name this has no default, so it stays null when the request omits
    /// it, despite the non-nullable type.
    /// </summary>
    public string Name { get; set; }
    public InstrumentCategory InstrumentCategory { get; set; }

    /// <summary>Whether the instrument is listed.</summary>
    public SynthVisibility Visibility { get; set; }

    /// <summary>Stamped on the instrument's player card.</summary>
    public License License { get; set; }

    /// <summary>The file id of the instrument this one is made from, when it is.</summary>
    public string? DerivedFromFileId { get; set; }

    /// <summary>The request's identity, so a retried save does not add a second copy.</summary>
    public string? OperationId { get; set; }

    /// <summary>The instrument's zones.</summary>
    public List<SoundFontZoneInput> Zones { get; set; } = [];
}
