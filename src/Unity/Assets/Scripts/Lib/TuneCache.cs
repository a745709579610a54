using System.Linq;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Veldetro.Core.Songs;
using Veldetro.Core.Songs.Scores;

namespace Lib
{
    /// <summary>The scores the client loads from the server.</summary>
    public class TuneCache
    {
        private readonly IZContext _context;

        public TuneCache(IZContext context)
        {
            _context = context;
        }

        public async UniTask<Score> LoadSheetMusic(string artistId, string scoreSlug) =>
            (await _context.BeginRequest<SongsQuery>().GetSheetMusic(artistId, scoreSlug).Execute()).Linked();

        /// <summary>The part of the score played on the instrument (its first part when none is for it).</summary>
        public UniTask<ScorePart> LoadPlayableScore(Score score, InstrumentType instrumentType)
        {
            var parts = score.Linked().Parts;
            // Falls back to the first part when none is for the instrument. A score with no parts
            // makes First throw InvalidOperationException.
            return UniTask.FromResult(parts.FirstOrDefault(p => p.Instrument == instrumentType) ?? parts.First());
        }
    }
}
