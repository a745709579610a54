using System;

namespace Veldetro.Core.Songs;

/// <summary>The instrument a musician practises on.</summary>
public enum InstrumentType
{
    Piano,
}

public static class InstrumentTypes
{
    /// <summary>The kind of synthesizer (and input device) the instrument needs: the category of the same name.</summary>
    public static InstrumentCategory ToInstrumentCategory(InstrumentType type) => Enum.Parse<InstrumentCategory>(type.ToString());
}
