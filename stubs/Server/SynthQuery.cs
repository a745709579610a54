// Stand-in for the game's server: the synthesizer queries, answered from the in-process store.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Contexts;
using IZ.Core.Data;

namespace Veldetro.Core.Synths;

public static class SynthQuery
{
    /// <summary>The public gallery: catalogue synthesizers listed (PublicOrder above zero), in their order.</summary>
    public static async Task<List<InstrumentSynthesizer>> GetPublicSynths(IZContext context)
    {
        List<InstrumentSynthesizer> synths = await DataModelLoader.LoadDataModelsAsync(
            context.QueryFor<InstrumentSynthesizer>().Filter(s => s.UserId == null && s.PublicOrder > 0));
        return synths.OrderBy(s => s.PublicOrder).ThenBy(s => s.Name).ToList();
    }
}
