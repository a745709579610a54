namespace Veldetro.Core.Synths;

/// <summary>Who may find a synthesizer or a sound font: its owner, anyone with the link, or everyone.</summary>
public enum SynthVisibility {
  Private,
  Link,
  Public,
}
