/*
 * Turns a saved synthesizer and an owner name into the values its card shows, taking the summary
 * text from SynthRules.
 */
using Veldetro.Core.Synths;

namespace Pages.SharedBehaviours
{
    /// <summary>What a synthesizer's card shows.</summary>
    public sealed record SynthCard(string Id, string Name, string Summary, string Owner)
    {
        public static SynthCard From(InstrumentSynthesizer synth, string owner) =>
            new(synth.Id, synth.Name, SynthRules.CardSummary(synth), owner);
    }
}
