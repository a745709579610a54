namespace Veldetro.Core.Songs;

/// <summary>The kind of instrument a synthesizer plays as.</summary>
public enum InstrumentCategory
{
    None,
    Piano,
    Percussion,
}
