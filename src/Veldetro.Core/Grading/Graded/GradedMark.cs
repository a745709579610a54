/*
 * Pairs a score mark with its graded notes; GradedAttempt keeps only marks with at least one note.
 */
using System.Collections.Generic;
using Veldetro.Core.Songs.Scores;

namespace Veldetro.Core.Grading.Graded;

public class GradedMark {
	public GradedMark(ScoreMark mark, List<GradedNote> gradedNotes) {
		Mark = mark;
		GradedNotes = gradedNotes;
	}

	public ScoreMark Mark { get; }
	public List<GradedNote> GradedNotes { get; }
}
