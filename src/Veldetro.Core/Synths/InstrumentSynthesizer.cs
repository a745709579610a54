using System;
using System.Collections.Generic;
using IZ.Core.Data;
using Veldetro.Core.Songs;

namespace Veldetro.Core.Synths;

/// <summary>A synthesizer an instrument can play with: one or more sections, each a sound file.</summary>
public class InstrumentSynthesizer : ModelId {
  /// <summary>The owner; null for a catalogue synthesizer.</summary>
  public string? UserId { get; set; }

  public string Package { get; set; } = "";

  public string Name { get; set; } = "";

  public string? Description { get; set; }

  public InstrumentCategory InstrumentCategory { get; set; }

  public SynthVisibility Visibility { get; set; }

  /// <summary>The key a link-visible synthesizer's link carries.</summary>
  public string? ShareKey { get; set; }

  /// <summary>The place in the public gallery: above zero listed, below zero kept out, zero not decided.</summary>
  public int PublicOrder { get; set; }

  public DateTime CreatedAt { get; set; }

  public List<InstrumentSynthSection> Sections { get; set; } = new();
}
