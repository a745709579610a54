using Veldetro.Core.Sounds.Notes;

namespace Veldetro.Core.Songs.Scores;

/// <summary>A note (or rest) of a mark: its pitch, start tick and length.</summary>
public class Note
{
    public NotePitch? Pitch { get; set; }
    public long BeatNumber { get; set; }
    public long Duration { get; set; }
    public NoteFlag Flags { get; set; }

    /// <summary>The voice of the mark the note belongs to.</summary>
    public ushort MarkVoice { get; set; }

    /// <summary>The note's id within its score: its tick, voice and pitch.</summary>
    public string GetScoreUuid() => $"{BeatNumber}:{MarkVoice}:{Pitch}";

    public override string ToString() => $"{Pitch?.ToString() ?? "rest"}@{BeatNumber}";
}
