/*
 * Wraps one seeded synth file as a stub holding a single-section synthesizer. The synth, its
 * section and the stub all reuse the file's Id, and they share the file's Context.
 */
using IZ.Core.Data;
using IZ.Core.Data.Seeds;

namespace Veldetro.Core.Synths;

public class SynthStub : DataStubId<InstrumentSynthesizer> {
  private SynthStub(string id, InstrumentSynthesizer sf) : base(id, sf) { }

  public static SynthStub FromSynthFile(InstrumentSynthFile sf) {
    var context = sf.Context;
    var synth = new InstrumentSynthesizer {
      Id = sf.Id,
      Package = sf.PackageName!,
      Name = sf.Name,
      InstrumentCategory = sf.InstrumentCategory,
      Sections = new() { new() {
        Id = sf.Id,
        Context = context,
        SynthFile = sf,
        SynthFileId = sf.Id,
      } },
      Context = context,
    };
    return new SynthStub(sf.Id, synth);
  }
}
