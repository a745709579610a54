/*
 * Wraps the synthesizer calls to the server. Each method begins a SynthQuery or SynthMutation
 * request on the context from the constructor, executes it and returns its result. The reads fetch
 * the user's synths, a gallery, one synth by id and key, a sound font and the storage status. The
 * writes put a synth on an instrument, delete one, and save a built synth with its sound font.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Veldetro.Core.Synths;

namespace Veldetro.Client
{
    /// <summary>The synthesizer calls the client makes to the server, as the context's caller.</summary>
    public class SynthClient
    {
        private readonly IZContext _context;

        public SynthClient(IZContext context)
        {
            _context = context;
        }

        public async UniTask<List<InstrumentSynthesizer>> GetMySynths() =>
            await _context.BeginRequest<SynthQuery>().GetMySynths().Execute();

        public async UniTask<List<InstrumentSynthesizer>> GetSynthGallery(string next) =>
            await _context.BeginRequest<SynthQuery>().GetSynthGallery(next).Execute();

        /// <summary>
        /// The key goes to the server together with the id; UseOnInstrument takes a key the same
        /// way.
        /// </summary>
        public async UniTask<InstrumentSynthesizer> GetSynth(string id, string key) =>
            await _context.BeginRequest<SynthQuery>().GetSynth(id, key).Execute();

        public async UniTask<SoundFont> GetSoundFont(string id) =>
            await _context.BeginRequest<SynthQuery>().GetSoundFont(id).Execute();

        public async UniTask<string> GetStorageStatus() =>
            await _context.BeginRequest<SynthQuery>().GetStorageStatus().Execute();

        public async UniTask UseOnInstrument(string instrumentId, string synthId, string key) =>
            await _context.BeginRequest<SynthMutation>().UseOnInstrument(instrumentId, synthId, key).Execute();

        public async UniTask DeleteSynth(string id) =>
            await _context.BeginRequest<SynthMutation>().DeleteSynth(id).Execute();

        /// <summary>
        /// SynthBuilderState's ToSynthInput sets SynthFileId only when WrapsCatalogFile is true, so
        /// when all three arguments come from one state, the flag and the inputs agree.
        /// </summary>
        public async UniTask<InstrumentSynthesizer> SaveBuilt(SynthInput synth, SoundFontInput soundFont, bool wrapsCatalogFile) =>
            await _context.BeginRequest<SynthMutation>().SaveBuilt(synth, soundFont, wrapsCatalogFile).Execute();
    }
}
