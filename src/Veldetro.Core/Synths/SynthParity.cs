namespace Veldetro.Core.Synths;

/// <summary>Whether a catalogue file's web form (its WebAudioFont) was heard to play as the sound font does.</summary>
public enum SynthParity {
  Untested,
  Matches,
  Differs,
}
