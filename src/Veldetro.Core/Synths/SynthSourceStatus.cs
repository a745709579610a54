namespace Veldetro.Core.Synths;

/// <summary>Where a sound font source stands: considered, admitted to the catalogue, or kept from before the policy.</summary>
public enum SynthSourceStatus {
  Idea,
  Cataloged,
  Legacy,
}
