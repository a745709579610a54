using IZ.Core.Data;

namespace Veldetro.Core.Synths;

/// <summary>One stored zone of a <see cref="SoundFont"/>: a key range of a source file, with its tuning.</summary>
public class SoundFontZone : ModelId, ISoundFontZoneGenerators {
  public string SoundFontId { get; set; } = "";

  /// <summary>The zone's place in its instrument.</summary>
  public int Order { get; set; }

  public string? SourceFileId { get; set; }

  public InstrumentSynthFile? SourceFile { get; set; }

  public byte KeyLow { get; set; }
  public byte KeyHigh { get; set; } = 127;

  /// <summary>Semitones.</summary>
  public int Transpose { get; set; }

  /// <summary>Generators beyond the zone's own fields, in <see cref="SoundFontGenerators.Encode"/>'s form.</summary>
  public string? ExtraGenerators { get; set; }

  public short? Pan { get; set; }
  public short? ExclusiveClass { get; set; }
}
