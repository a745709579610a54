/*
 * One envelope step, serialized as JSON "duration" and "volume"; both are doubles.
 */
using System.Text.Json.Serialization;
using IZ.Core.Data;

namespace Veldetro.Core.Synths.WebAudioFont;

public sealed class WebAudioFontEnvelopeStep : TransientObject {
  [JsonPropertyName("duration")]
  public double Duration { get; set; }

  [JsonPropertyName("volume")]
  public double Volume { get; set; }
}
