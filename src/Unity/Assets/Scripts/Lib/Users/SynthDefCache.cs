/*
 * Loads the public synthesizer catalogue into a list and then sets a flag. WaitUntilSynthsLoaded
 * hands a check of that flag to a wait helper, so what it waits for is a Load call that has run to
 * the end.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Contexts;
using Veldetro.Core.Synths;

namespace Lib.Users
{
    /// <summary>The synthesizers the client knows: the public catalogue, once loaded.</summary>
    public class SynthDefCache
    {
        public List<InstrumentSynthesizer> PublicSynthesizers { get; private set; } = new();

        public bool IsLoaded { get; private set; }

        public async Task Load(IZContext context)
        {
            // Synthesizers with a PublicOrder of zero or below are dropped. The flag is set only
            // after the list has been replaced, so if the query throws, IsLoaded keeps its earlier
            // value.
            PublicSynthesizers = (await SynthQuery.GetPublicSynths(context)).Where(s => s.PublicOrder > 0).ToList();
            IsLoaded = true;
        }

        public Task WaitUntilSynthsLoaded() => IZ.Core.Utils.Tasks.WaitUntil(() => IsLoaded);
    }
}
