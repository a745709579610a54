using IZ.Core.Data.Seeds;
using Veldetro.Core.Songs.Scores;

namespace Veldetro.Core.Songs.Seeds.Stubs;

public class ScoreStub : DataStubId<Score> {
	public ScoreStub(Score score) : base(score.Id, score) { }
}
