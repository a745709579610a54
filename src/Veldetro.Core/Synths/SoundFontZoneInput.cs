using IZ.Core.Data;

namespace Veldetro.Core.Synths;

/// <summary>One zone of a draft instrument: a recorded sample (<see cref="SampleId"/>) or a key/velocity
/// split of a source preset (<see cref="SourceFileId"/>), with its tuning and envelope.</summary>
public class SoundFontZoneInput : TransientObject, ISoundFontZoneGenerators {
  /// <summary>The source sound file whose preset this part splits.</summary>
  public string? SourceFileId { get; set; }

  /// <summary>The recorded sample this zone plays.</summary>
  public string? SampleId { get; set; }

  public byte KeyLow { get; set; }
  public byte KeyHigh { get; set; } = 127;
  public byte VelocityLow { get; set; }
  public byte VelocityHigh { get; set; } = 127;

  /// <summary>The key the sample sounds at unshifted; the sample's own pitch when null.</summary>
  public int? RootKey { get; set; }

  /// <summary>Semitones.</summary>
  public int Transpose { get; set; }

  public int FineTuneCents { get; set; }

  /// <summary>Centibels of attenuation, 0–1440.</summary>
  public int AttenuationDb { get; set; }

  public int? DelayMs { get; set; }
  public int? AttackMs { get; set; }
  public int? HoldMs { get; set; }
  public int? DecayMs { get; set; }

  /// <summary>Centibels below peak, 0–1440.</summary>
  public int? SustainDb { get; set; }

  public int? ReleaseMs { get; set; }

  /// <summary>Loop points in sample frames; the zone loops only when both are set.</summary>
  public int? LoopStart { get; set; }
  public int? LoopEnd { get; set; }

  /// <summary>Other generators in the wire form of <see cref="SoundFontGenerators.Encode"/>.</summary>
  public string? ExtraGenerators { get; set; }

  public short? Pan { get; set; }
  public short? ExclusiveClass { get; set; }
}
