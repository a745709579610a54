/*
 * Wraps a score as seed data keyed by its Id, shown on a card by its title and subtitle.
 */
using IZ.Core.Data.Seeds;
using Veldetro.Core.Api;
using Veldetro.Core.Songs.Scores;

namespace Veldetro.Core.Songs.Seeds.Stubs;

public class ScoreStub : DataStubId<Score>, ICardItem
{
    public ScoreStub(Score score) : base(score.Id, score) { }

    public string CardTitle => Data.Title;
    public string? CardSubtitle => Data.Subtitle;
}
