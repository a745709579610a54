using System.Collections.Generic;
using Veldetro.Core.Api;

namespace Veldetro.Core.Songs.Seeds.Stubs;

/// <summary>A song the app ships: its scores and what it is practised as.</summary>
public class SongStub : ICardItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Subtitle { get; set; }
    public ExerciseKind ExerciseKind { get; set; }
    public List<ScoreStub> Scores { get; set; } = new();

    public string CardTitle => Title;
    public string? CardSubtitle => Subtitle;
}
