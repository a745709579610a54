using System.Collections.Generic;
using Veldetro.Core.Sounds.Notes;

namespace Veldetro.Core.Songs.Diagrams;

/// <summary>A keyboard diagram: the notes of a chord or scale, with a title and caption.</summary>
public class Diagram
{
    public string? Title { get; set; }
    public string? Caption { get; set; }
    public List<DiagramNote> Notes { get; set; } = new();
}

public class DiagramNote
{
    public NotePitch Pitch { get; set; } = new();
}
