namespace Veldetro.Core.Songs.Scores.Changes;

/// <summary>A tempo and meter from a beat of a part on: beats per minute, quarters per beat, ticks per quarter
/// (<see cref="Divisions"/>, the unit of every beat number) and the time signature.</summary>
public class ScoreTempo
{
    /// <summary>The tick it starts at.</summary>
    public long BeatNumber { get; set; }
    public double Bpm { get; set; } = 100;
    public decimal Qpb { get; set; } = 1;
    public int Divisions { get; set; } = 480;
    public int Numerator { get; set; } = 4;
    public int Denominator { get; set; } = 4;

    public decimal TicksPerBeat => Divisions * Qpb;

    /// <summary>Seconds per beat.</summary>
    public decimal TimePerBeat => 60m / (decimal)Bpm;

    /// <summary>Ticks per measure.</summary>
    public long MeasureBeatDuration => (long)(TicksPerBeat * Numerator);

    /// <summary>The ticks that <paramref name="seconds"/> last at this tempo.</summary>
    public long GetBeatNumber(decimal seconds) => (long)(seconds / TimePerBeat * TicksPerBeat);
}
