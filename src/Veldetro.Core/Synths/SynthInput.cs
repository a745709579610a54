using IZ.Core.Data;

namespace Veldetro.Core.Synths;

/// <summary>The body of a request to create or change a synthesizer.</summary>
public class SynthInput : TransientObject {
  public string Name { get; set; } = "";
  public string? Description { get; set; }

  /// <summary>The one sound file the synthesizer plays.</summary>
  public string? SynthFileId { get; set; }

  public SynthVisibility Visibility { get; set; }
}
