/*
 * One measure of a staff: its number, starting tick and marks.
 */
using System.Collections.Generic;

namespace Veldetro.Core.Songs.Scores;

public class ScoreMeasure
{
    public int Number { get; set; }
    public long BeatNumber { get; set; }
    public List<ScoreMark> Marks { get; set; } = new();
}
