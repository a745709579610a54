using System.Collections.Generic;

namespace Veldetro.Core.Songs.Scores;

/// <summary>One staff of a part (the right hand's, the left hand's).</summary>
public class ScoreStaff
{
    public int Number { get; set; } = 1;
    public List<ScoreMeasure> Measures { get; set; } = new();
}
