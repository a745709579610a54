using IZ.Core.Data;

namespace Veldetro.Core.Synths;

/// <summary>One sound file of a synthesizer.</summary>
public class InstrumentSynthSection : ModelId {
  public string? SynthId { get; set; }

  public string SynthFileId { get; set; } = "";

  public InstrumentSynthFile SynthFile { get; set; }
}
