// Stand-in for the game's server: what to play next, from the scores in the in-process store — first those the player
// has never passed, oldest practice first.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Api;
using IZ.Core.Contexts;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Users;

namespace Veldetro.Core.Engagement;

[ApiAuthorize]
public class EngagementQuery : ZQueryBase
{
    public const string PolicyVersion = "unpassed-first-1";

    public EngagementQuery(IZContext context) : base(context)
    {
    }

    public IZResult<List<Recommendation>> RecommendedPlayables(int limit) => Result<List<Recommendation>>(nameof(RecommendedPlayables), _ =>
    {
        string userId = ZContexts.CheckCurrentUserId(Context, null);
        var sessions = Context.Data.Rows<UserScoreSession>().Where(s => s.UserId == userId).ToList();
        var picks = Context.Data.Rows<Score>().Where(s => s.Slug != null && s.ArtistId != null)
            .Select(s => (Score: s, Passed: sessions.Any(x => x.ScoreId == s.Id && x.Passed), Played: sessions.Where(x => x.ScoreId == s.Id).Select(x => x.StartedAt).DefaultIfEmpty().Max()))
            .OrderBy(p => p.Passed).ThenBy(p => p.Played).ThenBy(p => p.Score.Title)
            .Take(limit)
            .Select((p, i) => new Recommendation
            {
                Kind = RecommendationKind.Playable, ContentId = p.Score.Id, Title = p.Score.Title, Slot = i + 1, PolicyVersion = PolicyVersion,
                Reason = p.Passed ? "Passed before: play it at a higher level" : p.Played == default ? "Not played yet" : "Not passed yet",
                Path = $"sheet-music/{p.Score.ArtistId}/{p.Score.Slug}",
            }).ToList();
        return Task.FromResult(picks);
    });
}
