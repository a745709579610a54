namespace Veldetro.Core.Time;

/// <summary>A stretch of a part, in ticks.</summary>
public interface IConstrainedBeatSpan
{
    long BeatNumber { get; }
    long BeatDuration { get; }
}

public record BeatSpan(long BeatNumber, long BeatDuration) : IConstrainedBeatSpan;
