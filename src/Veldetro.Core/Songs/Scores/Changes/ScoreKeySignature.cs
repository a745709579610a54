namespace Veldetro.Core.Songs.Scores.Changes;

/// <summary>A key from a beat of a part on: sharps (positive) or flats (negative) in the signature.</summary>
public class ScoreKeySignature
{
    public long BeatNumber { get; set; }
    public int Fifths { get; set; }

    public bool UsesFlats => Fifths < 0;
}
