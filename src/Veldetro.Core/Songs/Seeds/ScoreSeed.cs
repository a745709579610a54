/*
 * Seeds the bundled scores.json scores and every exercise song's scores as ScoreStubs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Data.Seeds;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Songs.Seeds.Stubs;
using Veldetro.Core.TuneLib;

namespace Veldetro.Core.Songs.Seeds;

/// <summary>The sheet music the app ships (scores/scores.json), and the exercises' scores.</summary>
public class ScoreSeed : DataSeed<Score, ScoreStub>
{
    public static string ScoresJsonResourcePath => Path.Combine("scores", "scores.json");

    protected override Task<List<ScoreStub>> GetStubs()
    {
        // A missing resource reads as an empty list, so only exercise scores are seeded.
        var json = Context.App.Storage.Assets.GetResourceText(ScoresJsonResourcePath) ?? "[]";
        // Linked runs before each score is wrapped so every part's Score points back at its score.
        return Task.FromResult(Context.DeserializeObject<List<Score>>(json).Select(s => new ScoreStub(s.Linked()))
            .Concat(ExercisesSeed.All.SelectMany(e => e.Songs).SelectMany(song => song.Scores)).ToList());
    }
}
