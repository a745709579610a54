using Veldetro.Core.Synths;

namespace Veldetro.Core.TuneLib;

/// <summary>The synth catalogue's rules where a caller holds a synthesizer but not the seed.</summary>
public static class SynthSeed {
  /// <summary>The seed's own admission rule, through the seed that the synthesizer's app serves.</summary>
  public static bool AdmitsPublicSynth(InstrumentSynthesizer synth) =>
    synth.Context.GetRequiredService<Synths.SynthSeed>().AdmitsPublicSynth(synth);
}
