namespace Veldetro.Core.Songs;

/// <summary>What a song is practised as: played along (or not an exercise), read, heard, or tapped.</summary>
public enum ExerciseKind
{
    None,
    PlayAlong,
    SightReading,
    EarTraining,
    RhythmTraining,
}
