using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Veldetro.Core.Synths.WebAudioFont;

/// <summary>An instrument in the WebAudioFont player's form: one zone per key range, 16-bit PCM inline.</summary>
public sealed class WebAudioFontPreset {
  [JsonPropertyName("zones")]
  public List<WebAudioFontZone> Zones { get; } = new();

  /// <summary>Velocity layers left out: the player keeps one layer per key range.</summary>
  [JsonIgnore]
  public int DroppedLayers { get; set; }

  /// <summary>How many source frames one written frame stands for; 1 when no PCM was downsampled.</summary>
  [JsonIgnore]
  public double ThinningInterval { get; set; } = 1;

  /// <summary>The preset as the script the player loads: a variable of the given name.</summary>
  public string Emit(string name) => "var " + name + " = " + JsonSerializer.Serialize(this) + ";\n";
}

/// <summary>One key range of a <see cref="WebAudioFontPreset"/>; loop points in seconds, pitch in cents.</summary>
public sealed class WebAudioFontZone {
  [JsonPropertyName("midi")] public int Midi { get; set; }
  [JsonPropertyName("originalPitch")] public int OriginalPitch { get; set; }
  [JsonPropertyName("keyRangeLow")] public int KeyRangeLow { get; set; }
  [JsonPropertyName("keyRangeHigh")] public int KeyRangeHigh { get; set; }
  [JsonPropertyName("loopStart")] public double LoopStart { get; set; }
  [JsonPropertyName("loopEnd")] public double LoopEnd { get; set; }
  [JsonPropertyName("coarseTune")] public int CoarseTune { get; set; }
  [JsonPropertyName("fineTune")] public int FineTune { get; set; }
  [JsonPropertyName("sampleRate")] public uint SampleRate { get; set; }
  [JsonPropertyName("ahdsr")] public List<WebAudioFontEnvelopeStep> Ahdsr { get; set; } = new();
  [JsonPropertyName("sample")] public string Sample { get; set; } = "";
}
