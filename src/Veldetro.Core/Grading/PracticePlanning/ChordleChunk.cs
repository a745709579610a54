namespace Veldetro.Core.Grading.PracticePlanning;

/// <summary>An attempt's chord to find by ear and play (the chord of the music at a tick).</summary>
public class ChordleChunk {
	public long BeatNumber { get; set; }
}
