// Stand-in for the game's server: the scores of the in-process store (seeded from the scores that ship with the app).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Api;
using IZ.Core.Contexts;
using Veldetro.Core.Songs.Args;
using Veldetro.Core.Songs.Scores;

namespace Veldetro.Core.Songs;

public class SongsQuery : ZQueryBase
{
    public SongsQuery(IZContext context) : base(context)
    {
    }

    public IZResult<Score> GetScore(string scoreId) => Result<Score>(nameof(GetScore), _ =>
        Task.FromResult(Context.Data.Find<Score>(scoreId) ?? throw new KeyNotFoundException("No score " + scoreId)));

    /// <summary>The sheet music an artist published under a slug.</summary>
    public IZResult<Score> GetSheetMusic(string artistId, string scoreSlug) => Result<Score>(nameof(GetSheetMusic), _ =>
        Task.FromResult(Context.Data.Rows<Score>().FirstOrDefault(s => s.ArtistId == artistId && s.Slug == scoreSlug)
                        ?? throw new KeyNotFoundException($"No sheet music {artistId}/{scoreSlug}")));

    /// <summary>The sheet music whose title holds the query.</summary>
    public IZResult<List<Score>> SearchScores(SearchSongsArgs args) => Result<List<Score>>(nameof(SearchScores), _ =>
        Task.FromResult(Context.Data.Rows<Score>().Where(s => s.Slug != null && s.Title.Contains(args.Query.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.Title).ToList()));
}
