namespace Veldetro.Core.Grading.Graded;

/// <summary>How well something was played. <see cref="Accuracy"/> and <see cref="Timing"/> are in bips (10000 is
/// perfect); <see cref="TimingAttack"/> is the mean timing error in seconds (negative: late).</summary>
public interface IGradedObject {
	decimal Accuracy { get; }
	decimal Timing { get; }
	decimal TimingAttack { get; }
	decimal TimingRelease { get; }
	int NoteCount { get; }
	int NotesHit { get; }
	int NotesExtra { get; }
}
