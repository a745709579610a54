using System.Collections.Generic;
using IZ.Core.Data;

namespace Veldetro.Core.Songs.Scores;

/// <summary>A piece of sheet music: its title and its parts.</summary>
public class Score : ModelId
{
    public string Title { get; set; } = "";
    public string? Subtitle { get; set; }
    public string? Slug { get; set; }
    public string? ArtistId { get; set; }
    public List<ScorePart> Parts { get; set; } = new();

    /// <summary>Points every part back at this score (after reading it).</summary>
    public Score Linked()
    {
        foreach (var part in Parts) part.Score = this;
        return this;
    }
}
