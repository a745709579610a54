using System.Collections.Generic;

namespace Veldetro.Core.Songs.Scores;

/// <summary>What sounds together in one voice at one tick: a note, a chord or a rest.</summary>
public class ScoreMark
{
    public long BeatNumber { get; set; }
    public ushort Voice { get; set; }
    public List<Note> Notes { get; set; } = new();
}
