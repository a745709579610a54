using Veldetro.Core.Recording;
using Veldetro.Core.Songs.Scores;

namespace Veldetro.Core.Grading.Graded;

/// <summary>An expected note of an attempt, and the played note that hit it.</summary>
public class GradedNote {
	public GradedNote(Note expectedNote, double expectedTime) {
		ExpectedNote = expectedNote;
		ExpectedTime = expectedTime;
	}

	public Note ExpectedNote { get; }

	/// <summary>Seconds from the attempt's first beat.</summary>
	public double ExpectedTime { get; }

	public PlayedNote? Played { get; set; }

	public bool IsHit => Played != null;

	/// <summary>Seconds early (positive) or late (negative).</summary>
	public double TimingError => Played == null ? 0 : ExpectedTime - Played.Time;
}
