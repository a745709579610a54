/*
 * A settable grade that GradedAttempt.Finish fills and GradeFinishArgs carries; accuracy and
 * timing are in bips.
 */
namespace Veldetro.Core.Grading.Graded;

public class GradedObject : IGradedObject {
	public decimal Accuracy { get; set; }
	public decimal Timing { get; set; }
	public decimal TimingAttack { get; set; }
	public decimal TimingRelease { get; set; }
	public int NoteCount { get; set; }
	public int NotesHit { get; set; }
	public int NotesExtra { get; set; }
}
