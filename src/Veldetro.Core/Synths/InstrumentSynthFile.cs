using System;
using IZ.Core.Data;
using Veldetro.Core.Songs;

namespace Veldetro.Core.Synths;

/// <summary>One playable sound file: a preset of a sound font in the catalogue (no owner) or a user's own.</summary>
public class InstrumentSynthFile : ModelId {
  /// <summary>The owner; null for a catalogue file.</summary>
  public string? UserId { get; set; }

  /// <summary>The package the file ships in.</summary>
  public string? PackageName { get; set; }

  public string Name { get; set; } = "";

  public InstrumentCategory InstrumentCategory { get; set; }

  /// <summary>The sound font file (as its source is listed) that the preset comes from.</summary>
  public string FileName { get; set; } = "";

  /// <summary>The id of the file's WebAudioFont form, when the web player has one.</summary>
  public string? WebId { get; set; }

  /// <summary>The user's sampled instrument this file was written from.</summary>
  public string? SoundFontId { get; set; }

  public SynthVisibility Visibility { get; set; }

  public DateTime? DeletedAt { get; set; }
}
